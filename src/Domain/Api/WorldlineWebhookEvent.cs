/*
 * Maps a server-to-server notification that carries either a payment or a refund object. It
 * exposes identifiers that work for both kinds, so handlers can find the affected operation and
 * match it back to the order without branching on the event type.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// Worldline server-to-server notification body delivered to merchant endpoints.
/// </summary>
public class WorldlineWebhookEvent
{
  #region Properties

  ///<summary>
  ///The API version that was in use when the event was created.
  /// </summary>
  [JsonProperty("apiVersion")]
  public string ApiVersion { get; set; }

  ///<summary>
  ///Date and time when the event was created
  ///Type: String
  /// </summary>
  [JsonProperty("created")]
  public string Created { get; set; }

  ///<summary>
  ///Id of the event<br/>
  ///Type: String
  /// </summary>
  [JsonProperty("id")]
  public string Id { get; set; }

  ///<summary>
  ///The merchantId associated with the respective payment
  /// </summary>
  [JsonProperty("merchantId")]
  public string MerchantId { get; set; }

  ///<summary>
  ///Response object for payment.
  /// </summary>
  [JsonProperty("payment")]
  public WorldlinePaymentResponse Payment { get; set; }

  ///<summary>
  ///Response object for refund.<br/>
  ///Type: RefundResponse
  /// </summary>
  [JsonProperty("refund")]
  public WorldlineRefundResponse Refund { get; set; }

  ///<summary>
  ///Type of Event<br/>
  ///Type: String
  /// </summary>
  [JsonProperty("type")]
  public string Type { get; set; }

  /// <summary>
  /// Gets the payment id first and then falls back to refund id since different event types carry different identifiers.
  /// </summary>
  [JsonIgnore]
  public string OperationId
  {
    // A blank payment id falls back to the refund id. The result is null when neither object is
    // present.
    get { return string.IsNullOrWhiteSpace(Payment?.Id) ? Refund?.Id : Payment.Id; }
  }

  /// <summary>
  /// Normalized merchant parameters for callback/webhook return matching; taken from the payment, or from the refund output references or refund output.
  /// </summary>
  [JsonIgnore]
  public string MerchantParameters
  {
    get
    {
      // Sources are checked in order: payment parameters, then the refund output's references,
      // then the refund output's own field. The first non-blank value wins, but the last source is
      // returned even when it is blank or null.
      if (!string.IsNullOrWhiteSpace(Payment?.MerchantParameters))
        return Payment.MerchantParameters;

      if (!string.IsNullOrWhiteSpace(Refund?.RefundOutput?.References?.MerchantParameters))
        return Refund.RefundOutput.References.MerchantParameters;

      return Refund?.RefundOutput?.MerchantParameters;
    }
  }

  #endregion
}
