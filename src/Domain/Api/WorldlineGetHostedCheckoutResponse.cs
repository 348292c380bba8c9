/*
 * Maps the status of a hosted checkout and exposes the payment created under it.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// Payment reads through createdPaymentOutput, so it stays null until that block is returned.
/// </summary>
public class WorldlineGetHostedCheckoutResponse
{
  #region Properties

  /// <summary>
  /// Gets or sets the created-payment output object containing the payment created under the hosted checkout.
  /// </summary>
  [JsonProperty("createdPaymentOutput")]
  public WorldlineCreatedPaymentOutput CreatedPaymentOutput { get; set; }

  /// <summary>
  /// Gets the payment object created under the hosted checkout.
  /// </summary>
  [JsonIgnore]
  public WorldlinePaymentResponse Payment => CreatedPaymentOutput?.Payment;

  /// <summary>
  /// Gets the hosted checkout status (for example IN_PROGRESS or PAYMENT_CREATED).
  /// </summary>
  [JsonProperty("status")]
  public string Status { get; set; }

  #endregion
}
