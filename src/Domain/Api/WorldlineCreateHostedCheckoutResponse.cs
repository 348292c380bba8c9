/*
 * Maps the reply to a hosted checkout creation. It derives the single URL the shopper is sent to,
 * taken from either the full or the partial redirect field.
 */
using System;

using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// Response from hostedcheckouts POST (201 Created). Redirect shopper to CheckoutUrl and store HostedCheckoutId / MerchantReference with the order.
/// </summary>
public class WorldlineCreateHostedCheckoutResponse
{
  #region Properties

  ///<summary>
  ///Hex-encoded HMAC-SHA256 over selected response fields, using the secret key. 
  ///Repeat that calculation server-side with your shared secret and constant-time comparison before trusting id, merchantReference, hostedCheckoutId, or amountPaid in the browser response.
  /// </summary>
  [JsonProperty("RETURNMAC")]
  public string ReturnMac { get; set; }

  /// <summary>
  /// Gets or sets the hosted checkout identifier needed for later status checks.
  /// </summary>
  [JsonProperty("hostedCheckoutId")]
  public string HostedCheckoutId { get; set; }

  /// <summary>
  /// Gets or sets the merchant reference echoed by Worldline.
  /// </summary>
  [JsonProperty("merchantReference")]
  public string MerchantReference { get; set; }

  /// <summary>
  /// Gets or sets the hosted checkout redirect URL without protocol.
  /// </summary>
  [JsonProperty("partialRedirectUrl")]
  public string PartialRedirectUrl { get; set; }

  /// <summary>
  /// Gets or sets the full hosted checkout redirect URL when provided.
  /// </summary>
  [JsonProperty("redirectUrl")]
  public string RedirectUrl { get; set; }

  /// <summary>
  /// Gets the hosted checkout redirect URL. Prefers <see cref="RedirectUrl"/>, otherwise <see cref="PartialRedirectUrl"/> with an https:// prefix.
  /// </summary>
  [JsonIgnore]
  public string CheckoutUrl
  {
    get
    {
      // A full RedirectUrl takes priority and is only trimmed.
      if (!string.IsNullOrWhiteSpace(RedirectUrl))
        return RedirectUrl.Trim();

      // With neither field set the result is null, so callers must check it before redirecting.
      if (string.IsNullOrWhiteSpace(PartialRedirectUrl))
        return null;

      var url = PartialRedirectUrl.Trim();
      if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        url = "https://" + url;

      return url;
    }
  }

  #endregion
}
