/*
 * Configures how the hosted payment page behaves. It sets whether the page collects data for
 * recurring charges or takes a payment, its language and template, which payment products it
 * offers, where the shopper returns and whether a result page is shown.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// Every property is nullable and left out of the JSON when null, so an instance with nothing set
/// serializes as an empty object. The hostedCheckoutSpecificInput property on the create request
/// has no such setting, so leaving that property null writes an explicit JSON null.
/// </summary>
public class WorldlineHostedCheckoutSpecificInput
{
  #region Properties

  /// <summary>
  /// Shall be set to false if the hosted checkout shall be used for payments.<br/>
  /// Shall be set to true if the hosted checkout is used to capture information which can be used for recurring charges.
  /// </summary>
  [JsonProperty(PropertyName = "isRecurring", NullValueHandling = NullValueHandling.Ignore)]
  public bool? IsRecurring { get; set; }

  /// <summary>
  /// Specifies the language to be used for presenting information to the consumer in the Hosted Checkout Payment Page.<br/>
  /// Example: nl_NL for the Dutch language as spoken in The Netherlands.
  /// </summary>
  [JsonProperty(PropertyName = "locale", NullValueHandling = NullValueHandling.Ignore)]
  public string Locale { get; set; }

  /// <summary>
  /// Filters to only return specific payment products or groups.
  /// </summary>
  [JsonProperty(PropertyName = "paymentProductFilters", NullValueHandling = NullValueHandling.Ignore)]
  public WorldlinePaymentProductFilters PaymentProductFilters { get; set; }

  /// <summary>
  /// The URL that the consumer will be redirected to after he has completed or canceled the payment process.<br/>
  /// For example: http://www.example.com/payment_return.php
  /// </summary>
  [JsonProperty(PropertyName = "returnUrl", NullValueHandling = NullValueHandling.Ignore)]
  public string ReturnUrl { get; set; }

  /// <summary>
  /// Shall be set to true if the user shall see a result page on the PSP’s payment pages.
  /// Set to false if the user will always be returned directly to your shop.
  /// </summary>
  [JsonProperty(PropertyName = "showResultPage", NullValueHandling = NullValueHandling.Ignore)]
  public bool? ShowResultPage { get; set; }

  /// <summary>
  /// Allows you to override the standard configured template to show an alternative version.
  /// </summary>
  [JsonProperty(PropertyName = "variant", NullValueHandling = NullValueHandling.Ignore)]
  public string Variant { get; set; }

  #endregion
}
