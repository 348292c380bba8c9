using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// Request body for capturing an existing Worldline payment.
/// </summary>
public class WorldlineCapturePaymentRequest
{
  #region Properties

  /// <summary>
  /// Gets or sets the amount to capture in minor units. Use null to capture the full authorization amount.
  /// </summary>
  [JsonProperty(PropertyName = "amount", NullValueHandling = NullValueHandling.Ignore)]
  public long? Amount { get; set; }

  /// <summary>
  /// Gets or sets whether this is the final capture for the payment. Use null to omit and let Worldline decide.
  /// </summary>
  [JsonProperty(PropertyName = "isFinal", NullValueHandling = NullValueHandling.Ignore)]
  public bool? IsFinal { get; set; }

  #endregion
}
