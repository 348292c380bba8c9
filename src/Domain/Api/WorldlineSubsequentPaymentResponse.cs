using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// Response from a subsequent payment POST.
/// </summary>
public class WorldlineSubsequentPaymentResponse
{
  #region Properties

  ///<summary>
  ///Response object for payment.
  /// </summary>
  [JsonProperty("payment")]
  public WorldlinePaymentResponse Payment { get; set; }

  #endregion
}
