using System;

using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// merchantAction with actionType REDIRECT and redirectData (URL, MAC) for 3DS browser flow.
/// </summary>
public class WorldlineMerchantAction
{
  #region Constants

  ///<summary>
  ///Action type value indicating that the shopper must be redirected to the URL in redirectData.
  /// </summary>
  public const string ActionRedirect = "REDIRECT";

  #endregion

  #region Properties

  ///<summary>
  ///This indicates what kind of Merchant Action is defined in this message.<br/>
  ///Type: String
  /// </summary>
  [JsonProperty("actionType")]
  public string ActionType { get; set; }

  ///<summary>
  ///Redirect URL and MAC used when the action type is REDIRECT.
  /// </summary>
  [JsonProperty("redirectData")]
  public WorldlineRedirectData RedirectData { get; set; }

  /// <summary>
  /// True when the next step is a browser redirect (3DS or hosted flow), based on <see cref="ActionType"/> = REDIRECT.
  /// </summary>
  [JsonIgnore]
  public bool IsRedirect => string.Equals(ActionType, ActionRedirect, StringComparison.OrdinalIgnoreCase);

  #endregion
}
