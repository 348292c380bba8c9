using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// Root POST body for /v2/{paymentProviderId}/payments.
/// </summary>
public class WorldlineCreatePaymentRequest
{
  #region Properties

  ///<summary>
  ///Settlement instruction wrapper. It contains the amount to be paid as well as shipping, invoice, and Level 3 data.
  ///The only required field is the amount of money, but other details are required in case you want to use additional services or add details to be stored with the payment.
  /// </summary>
  [JsonProperty(PropertyName = "order")]
  public WorldlineOrder Order { get; set; }

  /// <summary>
  /// Card-only block when paying with a stored card token or for card-specific settings.
  /// </summary>
  [JsonProperty(PropertyName = "cardPaymentMethodSpecificInput", NullValueHandling = NullValueHandling.Ignore)]
  public WorldlineCardPaymentMethodSpecificInput CardPaymentMethodSpecificInput { get; set; }

  /// <summary>
  /// thirdPartyAuthenticationData, browser fingerprint signals, IP for SCA and fraud processing.
  /// </summary>
  [JsonProperty(PropertyName = "feedbacks", NullValueHandling = NullValueHandling.Ignore)]
  public WorldlineFeedbacks Feedbacks { get; set; }

  /// <summary>
  /// Second leg after hostedTokenizationGet; usually null for plain card POST templates.
  /// </summary>
  [JsonProperty(PropertyName = "hostedTokenizationId", NullValueHandling = NullValueHandling.Ignore)]
  public string HostedTokenizationId { get; set; }

  #endregion
}
