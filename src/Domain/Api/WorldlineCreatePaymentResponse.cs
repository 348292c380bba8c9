/*
 * Maps the reply to a direct payment creation and exposes the browser redirect target when the
 * shopper must take a further step.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// 201 Created body for POST /payments; merchantAction.redirectData holds redirectURL and RETURNMAC when 3DS browser flow applies.
/// </summary>
public class WorldlineCreatePaymentResponse
{
  #region Properties

  ///<summary>
  ///Payment result properties which are available after creation but require no additional processing form the Acquirer.
  /// </summary>
  [JsonProperty("creationOutput")]
  public WorldlinePaymentCreationOutput CreationOutput { get; set; }

  ///<summary>
  ///Merchant Actions that are necessary to progress with the payment
  /// </summary>
  [JsonProperty("merchantAction")]
  public WorldlineMerchantAction MerchantAction { get; set; }

  ///<summary>
  ///Response object for payment.
  /// </summary>
  [JsonProperty("payment")]
  public WorldlinePaymentResponse Payment { get; set; }

  /// <summary>
  /// Browser redirect URL when MerchantAction.RedirectData is present and WorldlineMerchantAction.IsRedirect is true.
  /// </summary>
  [JsonIgnore]
  public string RedirectUrl
  {
    get
    {
      // Null unless the action type is REDIRECT, compared case-insensitively. A REDIRECT without
      // redirectData also yields null, so null means no browser step is available.
      return MerchantAction?.IsRedirect == true
          ? MerchantAction.RedirectData?.RedirectUrl
          : null;
    }
  }

  #endregion
}
