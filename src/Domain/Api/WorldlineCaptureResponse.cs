using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// Response returned after submitting a capture operation for an existing Worldline payment.
/// </summary>
public class WorldlineCaptureResponse
{
  #region Properties

  /// <summary>
  /// Gets or sets capture output payload.
  /// </summary>
  [JsonProperty("captureOutput")]
  public WorldlineCaptureOutput CaptureOutput { get; set; }

  /// <summary>
  /// Gets or sets the capture id.
  /// </summary>
  [JsonProperty("id")]
  public string Id { get; set; }

  /// <summary>
  /// Gets or sets the capture status returned by Worldline.
  /// </summary>
  [JsonProperty("status")]
  public string Status { get; set; }

  /// <summary>
  /// Gets or sets capture status diagnostics.
  /// </summary>
  [JsonProperty("statusOutput")]
  public WorldlinePaymentStatusOutput StatusOutput { get; set; }

  /// <summary>
  /// Gets captured amount when present.
  /// </summary>
  [JsonIgnore]
  public WorldlineAmountOfMoney Amount => CaptureOutput?.AmountOfMoney;

  #endregion
}

/// <summary>
/// Detailed output metadata of a Worldline capture.
/// </summary>
public class WorldlineCaptureOutput
{
  #region Properties

  /// <summary>
  /// Gets or sets acquired amount payload, when returned by Worldline.
  /// </summary>
  [JsonProperty("acquiredAmount")]
  public WorldlineAmountOfMoney AcquiredAmount { get; set; }

  /// <summary>
  /// Gets or sets captured amount payload.
  /// </summary>
  [JsonProperty("amountOfMoney")]
  public WorldlineAmountOfMoney AmountOfMoney { get; set; }

  /// <summary>
  /// Gets or sets payment method identifier selected by the shopper.
  /// </summary>
  [JsonProperty("paymentMethod")]
  public string PaymentMethod { get; set; }

  /// <summary>
  /// Gets or sets capture references (including merchant reference when present).
  /// </summary>
  [JsonProperty("references")]
  public WorldlineOrderReferences References { get; set; }

  #endregion
}
