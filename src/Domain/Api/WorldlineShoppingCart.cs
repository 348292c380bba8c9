/*
 * Holds the order's line items as a list, which is left out of the JSON when null.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

public class WorldlineShoppingCart
{
  #region Properties

  /// <summary>
  /// Line items.
  /// </summary>
  [JsonProperty(PropertyName = "items", NullValueHandling = NullValueHandling.Ignore)]
  public List<WorldlineLineItem> Items { get; set; }

  #endregion
}
