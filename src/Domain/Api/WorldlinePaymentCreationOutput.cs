using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// Details on payment creation; present on the POST /payments response.
/// </summary>
public class WorldlinePaymentCreationOutput
{
  #region Properties

  ///<summary>
  ///Your reference forwarded to the card acquirer as part of the authorization message.
  ///For example, it would be available to the consumer in his/her statement.
  /// </summary>
  [JsonProperty("externalReference")]
  public string ExternalReference { get; set; }

  ///<summary>
  ///Indicates if the provided token is a new token and not already stored in the Worldline platform.
  ///true indicates the token was successfully stored in the Worldline platform and false indicates that the token already existed.
  /// </summary>
  [JsonProperty("isNewToken")]
  public bool? IsNewToken { get; set; }

  ///<summary>
  ///The token will be returned if it was successfully stored in the Worldline platform.<br/>
  ///Please check tokenizationSucceeded to verify.
  /// </summary>
  [JsonProperty("token")]
  public string Token { get; set; }

  ///<summary>
  ///True if the card tokenization succeeded, false if the card tokenization failed.<br/>
  ///If it's not returned, tokenization was not requested in the payment.
  /// </summary>
  [JsonProperty("tokenizationSucceeded")]
  public bool? TokenizationSucceeded { get; set; }

  #endregion
}
