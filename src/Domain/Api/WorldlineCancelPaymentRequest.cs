using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// Request body for cancelling an uncaptured Worldline payment.
/// </summary>
public class WorldlineCancelPaymentRequest
{
  #region Properties

  /// <summary>
  /// Gets or sets the amount to cancel. Use null to omit it from the request.
  /// </summary>
  [JsonProperty(PropertyName = "amountOfMoney", NullValueHandling = NullValueHandling.Ignore)]
  public WorldlineAmountOfMoney AmountOfMoney { get; set; }

  /// <summary>
  /// Gets or sets whether the cancellation should be treated as final. Use null to omit and let Worldline decide.
  /// </summary>
  [JsonProperty(PropertyName = "isFinal", NullValueHandling = NullValueHandling.Ignore)]
  public bool? IsFinal { get; set; }

  #endregion
}
