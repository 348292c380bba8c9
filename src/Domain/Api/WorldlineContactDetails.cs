/*
 * Carries the shopper's email and phone for the customer block, each omitted when null.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// Both are plain strings and get no format checks here.
/// </summary>
public class WorldlineContactDetails
{
  #region Properties

  /// <summary>
  /// E-mail address.
  /// </summary>
  [JsonProperty(PropertyName = "emailAddress", NullValueHandling = NullValueHandling.Ignore)]
  public string EmailAddress { get; set; }

  /// <summary>
  /// Phone number.
  /// </summary>
  [JsonProperty(PropertyName = "phoneNumber", NullValueHandling = NullValueHandling.Ignore)]
  public string PhoneNumber { get; set; }

  #endregion
}
