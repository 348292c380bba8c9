using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// createdPaymentOutput shape (common in hostedcheckouts payload and status snapshots).
/// </summary>
public class WorldlineCreatedPaymentOutput
{
  #region Properties

  /// <summary>
  /// Gets or sets the persisted payment resource.
  /// </summary>
  [JsonProperty("payment")]
  public WorldlinePaymentResponse Payment { get; set; }

  /// <summary>
  /// Gets or sets the status category of the created payment.
  /// </summary>
  [JsonProperty("paymentStatusCategory")]
  public string PaymentStatusCategory { get; set; }

  #endregion
}
