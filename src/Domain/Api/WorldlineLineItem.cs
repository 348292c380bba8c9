/*
 * Describes one cart line: its amount, optional invoice text and optional line details.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// AmountOfMoney is always written, as an explicit null if unset, while the other two blocks are
/// dropped when null.
/// </summary>
public class WorldlineLineItem
{
  #region Properties

  /// <summary>
  /// invoiceData – free text invoice.
  /// </summary>
  [JsonProperty(PropertyName = "invoiceData", NullValueHandling = NullValueHandling.Ignore)]
  public WorldlineLineItemInvoiceData InvoiceData { get; set; }

  /// <summary>
  /// Amount of money.
  /// </summary>
  [JsonProperty(PropertyName = "amountOfMoney")]
  public WorldlineAmountOfMoney AmountOfMoney { get; set; }

  /// <summary>
  /// Order line details.
  /// </summary>
  [JsonProperty("orderLineDetails", NullValueHandling = NullValueHandling.Ignore)]
  public WorldlineOrderLineDetails OrderLineDetails { get; set; }

  #endregion
}
