/*
 * Describes delivery for an order: a named address, an email and the shipping cost with its tax.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// Both cost fields are raw long values with no currency of their own and are left out when null.
/// The address uses the named variant, so it can carry a company and a person name.
/// </summary>
public class WorldlineShipping
{
  #region Properties

  /// <summary>
  /// Address object reusing the same field set as billing address (street, city, zip, country).
  /// </summary>
  [JsonProperty(PropertyName = "address", NullValueHandling = NullValueHandling.Ignore)]
  public WorldlineAddressPersonal Address { get; set; }

  /// <summary>
  /// E-mail address.
  /// </summary>
  [JsonProperty(PropertyName = "emailAddress", NullValueHandling = NullValueHandling.Ignore)]
  public string EmailAddress { get; set; }

  /// <summary>
  /// Shipping cost excluding taxes.
  /// </summary>
  [JsonProperty(PropertyName = "shippingCost", NullValueHandling = NullValueHandling.Ignore)]
  public long? ShippingCost { get; set; }

  /// <summary>
  /// Tax on shipping cost.
  /// </summary>
  [JsonProperty(PropertyName = "shippingCostTax", NullValueHandling = NullValueHandling.Ignore)]
  public long? ShippingCostTax { get; set; }

  #endregion
}
