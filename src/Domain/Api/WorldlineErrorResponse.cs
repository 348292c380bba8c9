using System.Collections.Generic;

using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// Error envelope returned by Worldline.
/// </summary>
public class WorldlineErrorResponse
{
  #region Properties

  ///<summary>
  ///API error identifier
  /// </summary>
  [JsonProperty("errorId")]
  public string ErrorId { get; set; }

  ///<summary>
  ///API errors
  /// </summary>
  [JsonProperty("errors")]
  public List<WorldlineApiError> Errors { get; set; }

  /// <summary>
  /// Gets or sets payment result payload if included in the error envelope.
  /// </summary>
  [JsonProperty("paymentResult")]
  public WorldlineCreatePaymentResponse PaymentResult { get; set; }

  /// <summary>
  /// Gets or sets refund result payload if included in the error envelope.
  /// </summary>
  [JsonProperty("refundResult")]
  public WorldlineRefundResponse RefundResult { get; set; }

  #endregion
}
