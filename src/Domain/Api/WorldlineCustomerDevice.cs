/*
 * Describes the shopper's browser and connection for the customer block: request headers, IP
 * address, locale, timezone offset and nested screen and scripting data.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// The timezone offset is typed as a string, not a number, so a minute count such as 60 is sent as
/// the JSON string "60". All fields are omitted when null.
/// </summary>
public class WorldlineCustomerDevice
{
  #region Properties

  /// <summary>
  /// HTTP Accept header received from the consumer’s browser.
  /// </summary>
  [JsonProperty(PropertyName = "acceptHeader", NullValueHandling = NullValueHandling.Ignore)]
  public string AcceptHeader { get; set; }

  /// <summary>
  /// Containing the browserdata.
  /// </summary>
  [JsonProperty(PropertyName = "browserData", NullValueHandling = NullValueHandling.Ignore)]
  public WorldlineBrowserData BrowserData { get; set; }

  /// <summary>
  /// IP address used by the consumer.
  /// </summary>
  [JsonProperty(PropertyName = "ipAddress", NullValueHandling = NullValueHandling.Ignore)]
  public string IpAddress { get; set; }

  /// <summary>
  /// The browser's language setting.
  /// </summary>
  [JsonProperty(PropertyName = "locale", NullValueHandling = NullValueHandling.Ignore)]
  public string Locale { get; set; }

  /// <summary>
  /// The customer browser's timezone offset from UTC in minutes.
  /// </summary>
  [JsonProperty(PropertyName = "timezoneOffsetUtcMinutes", NullValueHandling = NullValueHandling.Ignore)]
  public string TimezoneOffsetUtcMinutes { get; set; }

  /// <summary>
  /// HTTP User-Agent header received from the consumer’s browser.
  /// </summary>
  [JsonProperty(PropertyName = "userAgent", NullValueHandling = NullValueHandling.Ignore)]
  public string UserAgent { get; set; }

  #endregion
}
