/*
 * Holds a first name and a surname, each dropped from the JSON when null.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// Shared by the personal information block and by named addresses.
/// </summary>
public class WorldlinePersonalName
{
  #region Properties

  /// <summary>
  /// Given name.
  /// </summary>
  [JsonProperty(PropertyName = "firstName", NullValueHandling = NullValueHandling.Ignore)]
  public string FirstName { get; set; }

  /// <summary>
  /// Family or last name.
  /// </summary>
  [JsonProperty(PropertyName = "surname", NullValueHandling = NullValueHandling.Ignore)]
  public string Surname { get; set; }

  #endregion
}
