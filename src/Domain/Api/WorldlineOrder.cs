/*
 * Describes the order sent with payment, hosted checkout and subsequent payment requests: the
 * amount plus optional customer, discount, reference, shipping and cart blocks.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// Only AmountOfMoney lacks the null-omitting setting, so a null amount is sent as an explicit JSON
/// null. Every other block is dropped from the body when unset. Discount and shipping costs are raw
/// long values with no currency of their own.
/// </summary>
public class WorldlineOrder
{
  #region Properties

  /// <summary>
  /// Amount of money to pay.
  /// </summary>
  [JsonProperty(PropertyName = "amountOfMoney")]
  public WorldlineAmountOfMoney AmountOfMoney { get; set; }

  /// <summary>
  /// Customer information.
  /// </summary>
  [JsonProperty(PropertyName = "customer", NullValueHandling = NullValueHandling.Ignore)]
  public WorldlineCustomer Customer { get; set; }

  /// <summary>
  /// Optional discount information.
  /// </summary>
  [JsonProperty(PropertyName = "discount", NullValueHandling = NullValueHandling.Ignore)]
  public WorldlineDiscount Discount { get; set; }

  /// <summary>
  /// Order references including optional merchant parameters forwarded with the payment request.
  /// </summary>
  [JsonProperty(PropertyName = "references", NullValueHandling = NullValueHandling.Ignore)]
  public WorldlineOrderReferences References { get; set; }

  /// <summary>
  /// Shipping details.
  /// </summary>
  [JsonProperty(PropertyName = "shipping", NullValueHandling = NullValueHandling.Ignore)]
  public WorldlineShipping Shipping { get; set; }

  /// <summary>
  /// Shopping cart items.
  /// </summary>
  [JsonProperty(PropertyName = "shoppingCart", NullValueHandling = NullValueHandling.Ignore)]
  public WorldlineShoppingCart ShoppingCart { get; set; }

  #endregion
}
