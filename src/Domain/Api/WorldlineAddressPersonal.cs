using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// Inherits address fields like <see cref="WorldlineAddress"/>; adds optional name block for billing/shipping forms.
/// </summary>
public class WorldlineAddressPersonal : WorldlineAddress
{
  #region Properties

  /// <summary>
  /// Optional company name.
  /// </summary>
  [JsonProperty(PropertyName = "companyName", NullValueHandling = NullValueHandling.Ignore)]
  public string CompanyName { get; set; }

  /// <summary>
  /// Optional person's full name.
  /// </summary>
  [JsonProperty(PropertyName = "name", NullValueHandling = NullValueHandling.Ignore)]
  public WorldlinePersonalName Name { get; set; }

  #endregion
}
