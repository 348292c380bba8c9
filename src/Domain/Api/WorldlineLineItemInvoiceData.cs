/*
 * Holds the free text shown for a cart line on the invoice. It is omitted when null.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

public class WorldlineLineItemInvoiceData
{
  #region Properties

  /// <summary>
  /// Human-readable invoice text.
  /// </summary>
  [JsonProperty(PropertyName = "description", NullValueHandling = NullValueHandling.Ignore)]
  public string Description { get; set; }

  #endregion
}
