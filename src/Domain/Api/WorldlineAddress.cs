using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// Optional fields are there for your convenience, as not all are found in every country. Fields that are not applicable can be left out.
/// </summary>
public class WorldlineAddress
{
  #region Properties

  /// <summary>
  /// Optional additional information.
  /// </summary>
  [JsonProperty(PropertyName = "additionalInfo", NullValueHandling = NullValueHandling.Ignore)]
  public string AdditionalInfo { get; set; }

  /// <summary>
  /// City or locality.
  /// </summary>
  [JsonProperty(PropertyName = "city", NullValueHandling = NullValueHandling.Ignore)]
  public string City { get; set; }

  /// <summary>
  /// ISO 3166-1 country code.<br/>
  /// Example is NL for The Netherlands.
  /// </summary>
  [JsonProperty(PropertyName = "countryCode", NullValueHandling = NullValueHandling.Ignore)]
  public string CountryCode { get; set; }

  /// <summary>
  /// House number.
  /// </summary>
  [JsonProperty(PropertyName = "houseNumber", NullValueHandling = NullValueHandling.Ignore)]
  public string HouseNumber { get; set; }

  /// <summary>
  /// State or province.
  /// </summary>
  [JsonProperty(PropertyName = "state", NullValueHandling = NullValueHandling.Ignore)]
  public string State { get; set; }

  /// <summary>
  /// Street and optionally house number.
  /// </summary>
  [JsonProperty(PropertyName = "street", NullValueHandling = NullValueHandling.Ignore)]
  public string Street { get; set; }

  /// <summary>
  /// Zip code.
  /// </summary>
  [JsonProperty(PropertyName = "zip", NullValueHandling = NullValueHandling.Ignore)]
  public string Zip { get; set; }

  #endregion
}
