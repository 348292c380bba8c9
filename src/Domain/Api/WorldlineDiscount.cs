/*
 * Holds an optional order discount as a plain long amount that carries no currency of its own.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

public class WorldlineDiscount
{
  #region Properties

  /// <summary>
  /// Discount amount.
  /// </summary>
  [JsonProperty(PropertyName = "amount")]
  public long? Amount { get; set; }

  #endregion
}
