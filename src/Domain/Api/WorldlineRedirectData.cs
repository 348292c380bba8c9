using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// Browser redirect endpoint URL and MAC for the second leg of a hosted or 3DS redirect flow.
/// </summary>
public class WorldlineRedirectData
{
  #region Properties

  ///<summary>
  ///The Hex-encoded HMAC-SHA256 signature returned with the redirect data.
  /// </summary>
  [JsonProperty("RETURNMAC")]
  public string ReturnMac { get; set; }

  ///<summary>
  ///URL the shopper's browser must be redirected to.<br/>
  ///Type: String
  /// </summary>
  [JsonProperty("redirectURL")]
  public string RedirectUrl { get; set; }

  #endregion
}
