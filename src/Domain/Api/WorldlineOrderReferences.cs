/*
 * Carries the merchant's reference and free-form parameters for an order. Both are left out of the
 * JSON when null.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// Also used as the references block of capture output, so the same fields come back on capture
/// responses.
/// </summary>
public class WorldlineOrderReferences
{
  #region Properties

  /// <summary>
  /// Merchant side payment reference.
  /// </summary>
  [JsonProperty(PropertyName = "merchantReference", NullValueHandling = NullValueHandling.Ignore)]
  public string MerchantReference { get; set; }

  /// <summary>
  /// Merchant parameters echoed back by Worldline in callback/status payloads for correlation.
  /// </summary>
  [JsonProperty(PropertyName = "merchantParameters", NullValueHandling = NullValueHandling.Ignore)]
  public string MerchantParameters { get; set; }

  #endregion
}
