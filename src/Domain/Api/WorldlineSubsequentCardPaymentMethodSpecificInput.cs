using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// Subsequent card recurring settings inside subsequent payment POST body.
/// </summary>
public class WorldlineSubsequentCardPaymentMethodSpecificInput
{
  #region Constants

  /// <summary>
  /// Indicates that the subsequent operation is a recurring payment.
  /// </summary>
  public const string TypeRecurring = "Recurring";

  #endregion

  #region Properties

  /// <summary>
  /// PRE_AUTHORIZATION: Authorise the transaction with the request eventually requiring approval at a later point explicitly. 
  /// FINAL_AUTHORIZATION: Authorise the transaction with the request and the approval / capturing happens automatically.
  /// </summary>
  [JsonProperty(PropertyName = "authorizationMode", NullValueHandling = NullValueHandling.Ignore)]
  public string AuthorizationMode { get; set; }

  /// <summary>
  /// Type of the subsequent payment, for example <see cref="TypeRecurring"/>.
  /// </summary>
  [JsonProperty(PropertyName = "subsequentType", NullValueHandling = NullValueHandling.Ignore)]
  public string SubsequentType { get; set; }

  #endregion
}
