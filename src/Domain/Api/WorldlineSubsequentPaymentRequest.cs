using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// Body for POST /v2/{paymentProviderId}/payments/{paymentId}/subsequent.
/// Reuses order shape from create; the subsequent card block uses authorizationMode and subsequentType.
/// </summary>
public class WorldlineSubsequentPaymentRequest
{
  #region Properties

  ///<summary>
  ///Settlement instruction wrapper. It contains the amount to be paid as well as shipping, invoice, and Level 3 data.
  ///The only required field is the amount of money, but other details are required in case you want to use additional services or add details to be stored with the payment.
  /// </summary>
  [JsonProperty(PropertyName = "order")]
  public WorldlineOrder Order { get; set; }

  ///<summary>
  ///Subsequent card payment specific parameters.<br/>
  ///Type: SubsequentCardPaymentMethodSpecificInput
  /// </summary>
  [JsonProperty(PropertyName = "subsequentcardPaymentMethodSpecificInput", NullValueHandling = NullValueHandling.Ignore)]
  public WorldlineSubsequentCardPaymentMethodSpecificInput SubsequentCardPaymentMethodSpecificInput { get; set; }

  #endregion
}
