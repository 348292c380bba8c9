/*
 * Groups the shopper data sent with an order: billing address, contact details, device, locale,
 * merchant customer id and personal information.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// BillingAddress uses the plain address type without a name block, and the shopper's name travels
/// in PersonalInformation instead. Every field is omitted when null, so an empty customer
/// serializes as an empty object.
/// </summary>
public class WorldlineCustomer
{
  #region Properties

  /// <summary>
  /// Addresses object.
  /// </summary>
  [JsonProperty(PropertyName = "billingAddress", NullValueHandling = NullValueHandling.Ignore)]
  public WorldlineAddress BillingAddress { get; set; }

  /// <summary>
  /// Contact details.
  /// </summary>
  [JsonProperty(PropertyName = "contactDetails", NullValueHandling = NullValueHandling.Ignore)]
  public WorldlineContactDetails ContactDetails { get; set; }

  /// <summary>
  /// Customer device information.
  /// </summary>
  [JsonProperty(PropertyName = "device", NullValueHandling = NullValueHandling.Ignore)]
  public WorldlineCustomerDevice Device { get; set; }

  /// <summary>
  /// The Hosted Checkout Page will auto-detect the browser's language. You can overrule this value by using this property.
  /// </summary>
  [JsonProperty(PropertyName = "locale", NullValueHandling = NullValueHandling.Ignore)]
  public string Locale { get; set; }

  /// <summary>
  /// Your reference for the customer.
  /// </summary>
  [JsonProperty(PropertyName = "merchantCustomerId", NullValueHandling = NullValueHandling.Ignore)]
  public string MerchantCustomerId { get; set; }

  /// <summary>
  /// Personal information.
  /// </summary>
  [JsonProperty(PropertyName = "personalInformation", NullValueHandling = NullValueHandling.Ignore)]
  public WorldlinePersonalInformation PersonalInformation { get; set; }

  #endregion
}
