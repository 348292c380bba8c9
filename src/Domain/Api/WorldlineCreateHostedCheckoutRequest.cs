using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// Request payload for POST /v2/{paymentProviderId}/hostedcheckouts.
/// Shape differs from direct payments: wraps order and attaches neutral hostedCheckoutSpecificInput, while still using the same payment-method-specific input families.
/// </summary>
public class WorldlineCreateHostedCheckoutRequest
{
  #region Properties

  /// <summary>
  /// Gets or sets card payment method input, when hosted checkout allows card shortcut behavior.
  /// </summary>
  [JsonProperty(PropertyName = "cardPaymentMethodSpecificInput", NullValueHandling = NullValueHandling.Ignore)]
  public WorldlineCardPaymentMethodSpecificInput CardPaymentMethodSpecificInput { get;set; }

  /// <summary>
  /// Gets or sets browser/device fingerprint feedback payload sent to Worldline.
  /// </summary>
  [JsonProperty(PropertyName = "feedbacks", NullValueHandling = NullValueHandling.Ignore)]
  public WorldlineFeedbacks Feedbacks { get;set; }

  /// <summary>
  /// Gets or sets hosted checkout specific configuration block.
  /// </summary>
  [JsonProperty(PropertyName = "hostedCheckoutSpecificInput")]
  public WorldlineHostedCheckoutSpecificInput HostedCheckoutSpecificInput { get; set; }

  /// <summary>
  /// Gets or sets mobile payment method specific input used when hosted checkout is opened from mobile clients.
  /// </summary>
  [JsonProperty(PropertyName = "mobilePaymentMethodSpecificInput", NullValueHandling = NullValueHandling.Ignore)]
  public WorldlineMobilePaymentMethodSpecificInput MobilePaymentMethodSpecificInput { get; set; }

  /// <summary>
  /// Gets or sets redirect payment method specific input used when hosted checkout includes redirect-based methods.
  /// </summary>
  [JsonProperty(PropertyName = "redirectPaymentMethodSpecificInput", NullValueHandling = NullValueHandling.Ignore)]
  public WorldlineRedirectPaymentMethodSpecificInput RedirectPaymentMethodSpecificInput { get; set; }

  /// <summary>
  /// Gets or sets the commercial/order context for hosted checkout creation.
  /// </summary>
  [JsonProperty(PropertyName = "order")]
  public WorldlineOrder Order { get; set; }

  #endregion
}
