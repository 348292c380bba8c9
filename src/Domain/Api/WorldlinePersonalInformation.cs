/*
 * Wraps the shopper's name in the customer block. The name is omitted when null.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

public class WorldlinePersonalInformation
{
  #region Properties

  /// <summary>
  /// Person's name.
  /// </summary>
  [JsonProperty(PropertyName = "name", NullValueHandling = NullValueHandling.Ignore)]
  public WorldlinePersonalName Name { get; set; }

  #endregion
}
