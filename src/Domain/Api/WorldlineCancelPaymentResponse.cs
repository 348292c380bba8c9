using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// Response returned after cancelling a Worldline payment.
/// </summary>
public class WorldlineCancelPaymentResponse
{
  #region Properties

  /// <summary>
  /// Gets or sets the payment object returned by Worldline after cancel.
  /// </summary>
  [JsonProperty("payment")]
  public WorldlinePaymentResponse Payment { get; set; }

  #endregion
}
