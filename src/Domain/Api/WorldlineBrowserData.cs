/*
 * Holds the screen and scripting capabilities of the shopper's browser for the device block.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// Colour depth and the two script flags are nullable numbers and booleans. Screen height and width
/// are strings, so a 1080-pixel height is sent as "1080" in quotes. Unset values are omitted.
/// </summary>
public class WorldlineBrowserData
{
  #region Properties

  /// <summary>
  /// The color depth of the browser screen in bits.
  /// </summary>
  [JsonProperty(PropertyName = "colorDepth", NullValueHandling = NullValueHandling.Ignore)]
  public int? ColorDepth { get; set; }

  /// <summary>
  /// Boolean that represent the ability of the cardholder browser to execute Java.
  /// </summary>
  [JsonProperty(PropertyName = "javaEnabled", NullValueHandling = NullValueHandling.Ignore)]
  public bool? JavaEnabled { get; set; }

  /// <summary>
  /// Boolean value representing the ability of the cardholder browser to execute JavaScript.
  /// </summary>
  [JsonProperty(PropertyName = "javaScriptEnabled", NullValueHandling = NullValueHandling.Ignore)]
  public bool? JavaScriptEnabled { get; set; }

  /// <summary>
  /// Total height of the cardholder’s screen in pixels.
  /// </summary>
  [JsonProperty(PropertyName = "screenHeight", NullValueHandling = NullValueHandling.Ignore)]
  public string ScreenHeight { get; set; }

  /// <summary>
  /// Total width of the cardholder’s screen in pixels.
  /// </summary>
  [JsonProperty(PropertyName = "screenWidth", NullValueHandling = NullValueHandling.Ignore)]
  public string ScreenWidth { get; set; }

  #endregion
}
