/*
 * Defines the JSON shapes exchanged with the payment gateway through Newtonsoft.Json. Request
 * types mark their optional members so that null values are left out of the body, and response
 * types are filled from the gateway's replies. Requests cover card, redirect and mobile method
 * inputs, 3-D Secure and recurrence details, webhook addresses and product filters for hosted card
 * entry. Responses cover product lists, the hosted card entry session, and payment and refund
 * results. Properties marked [JsonIgnore] are never serialized; they flatten nested optional
 * objects into one value and fall back across alternatives, so callers can skip the null check at
 * each level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// One order line sent to the gateway. ProductCode and ProductName are dropped from the JSON when
/// null, but ProductPrice and Quantity have no such setting, so a null in either is written as an
/// explicit JSON null.
/// </summary>
public class WorldlineOrderLineDetails
{
    [JsonProperty("productCode", NullValueHandling = NullValueHandling.Ignore)]
    public string ProductCode { get; set; }

    [JsonProperty("productName", NullValueHandling = NullValueHandling.Ignore)]
    public string ProductName { get; set; }

    [JsonProperty("productPrice")]
    public long? ProductPrice { get; set; }

    [JsonProperty("quantity")]
    public long? Quantity { get; set; }
}

/// <summary>
/// Card part of a payment request. Every member is left out when null, so only the values a caller
/// assigns reach the gateway.
/// </summary>
public class WorldlineCardPaymentMethodSpecificInput
{
    [JsonProperty("authorizationMode", NullValueHandling = NullValueHandling.Ignore)]
    public string AuthorizationMode { get; set; }

    [JsonProperty("isRecurring", NullValueHandling = NullValueHandling.Ignore)]
    public bool? IsRecurring { get; set; }

    [JsonProperty("paymentProductId", NullValueHandling = NullValueHandling.Ignore)]
    public int? PaymentProductId { get; set; }

    [JsonProperty("recurring", NullValueHandling = NullValueHandling.Ignore)]
    public WorldlineCardRecurrenceDetails Recurring { get; set; }

    [JsonProperty("returnUrl", NullValueHandling = NullValueHandling.Ignore)]
    public string ReturnUrl { get; set; }

    [JsonProperty("threeDSecure", NullValueHandling = NullValueHandling.Ignore)]
    public WorldlineThreeDSecure ThreeDSecure { get; set; }

    [JsonProperty("token", NullValueHandling = NullValueHandling.Ignore)]
    public string Token { get; set; }

    [JsonProperty("tokenize", NullValueHandling = NullValueHandling.Ignore)]
    public bool? Tokenize { get; set; }
}

/// <summary>
/// First and Recurring are the two values this code supplies for RecurringPaymentSequenceIndicator.
/// The property is a plain string, so any other text would be sent unchanged.
/// </summary>
public class WorldlineCardRecurrenceDetails
{
    public const string First = "first";
    public const string Recurring = "recurring";

    [JsonProperty("recurringPaymentSequenceIndicator", NullValueHandling = NullValueHandling.Ignore)]
    public string RecurringPaymentSequenceIndicator { get; set; }
}

/// <summary>
/// The 3-D Secure return address sits one level deeper, inside RedirectionData, and is separate
/// from ReturnUrl on the card input. Nothing here copies one value into the other.
/// </summary>
public class WorldlineThreeDSecure
{
    [JsonProperty("redirectionData", NullValueHandling = NullValueHandling.Ignore)]
    public WorldlineRedirectionData RedirectionData { get; set; }

    [JsonProperty("skipAuthentication", NullValueHandling = NullValueHandling.Ignore)]
    public bool? SkipAuthentication { get; set; }
}

public class WorldlineRedirectionData
{
    [JsonProperty("returnUrl", NullValueHandling = NullValueHandling.Ignore)]
    public string ReturnUrl { get; set; }
}

public class WorldlineRedirectPaymentMethodSpecificInput
{
    [JsonProperty("paymentProductId", NullValueHandling = NullValueHandling.Ignore)]
    public int? PaymentProductId { get; set; }

    [JsonProperty("requiresApproval", NullValueHandling = NullValueHandling.Ignore)]
    public bool? RequiresApproval { get; set; }
}

/// <summary>
/// Mobile input carries the same AuthorizationMode and PaymentProductId as the card input, but it
/// has no token, recurrence or return address fields.
/// </summary>
public class WorldlineMobilePaymentMethodSpecificInput
{
    [JsonProperty("authorizationMode", NullValueHandling = NullValueHandling.Ignore)]
    public string AuthorizationMode { get; set; }

    [JsonProperty("paymentProductId", NullValueHandling = NullValueHandling.Ignore)]
    public int? PaymentProductId { get; set; }
}

/// <summary>
/// A null WebhooksUrls drops the key entirely, while an empty list is still written as an empty
/// JSON array.
/// </summary>
public class WorldlineFeedbacks
{
    [JsonProperty("webhooksUrls", NullValueHandling = NullValueHandling.Ignore)]
    public List<string> WebhooksUrls { get; set; }
}

/// <summary>
/// Each side names groups by string and products by integer id. Either side can stay null to leave
/// it out of the request.
/// </summary>
public class WorldlinePaymentProductFilters
{
    [JsonProperty("exclude", NullValueHandling = NullValueHandling.Ignore)]
    public WorldlinePaymentProductFilter Exclude { get; set; }

    [JsonProperty("restrictTo", NullValueHandling = NullValueHandling.Ignore)]
    public WorldlinePaymentProductFilter RestrictTo { get; set; }
}

public class WorldlinePaymentProductFilter
{
    [JsonProperty("groups", NullValueHandling = NullValueHandling.Ignore)]
    public List<string> Groups { get; set; }

    [JsonProperty("products", NullValueHandling = NullValueHandling.Ignore)]
    public List<int> Products { get; set; }
}

/// <summary>
/// Response classes from here on have no NullValueHandling because they are read from the gateway.
/// Fields missing from a reply simply stay null.
/// </summary>
public class WorldlineGetPaymentProductsResponse
{
    [JsonProperty("paymentProducts")]
    public List<WorldlinePaymentProduct> PaymentProducts { get; set; }
}

public class WorldlinePaymentProduct
{
    [JsonProperty("allowsRecurring")]
    public bool? AllowsRecurring { get; set; }

    [JsonProperty("allowsTokenization")]
    public bool? AllowsTokenization { get; set; }

    [JsonProperty("displayHints")]
    public WorldlinePaymentProductDisplayHints DisplayHints { get; set; }

    [JsonProperty("displayHintsList")]
    public List<WorldlinePaymentProductDisplayHints> DisplayHintsList { get; set; }

    [JsonProperty("id")]
    public int? Id { get; set; }

    [JsonProperty("paymentMethod")]
    public string PaymentMethod { get; set; }

    [JsonProperty("paymentProductGroup")]
    public string PaymentProductGroup { get; set; }

    [JsonProperty("usesRedirectionTo3rdParty")]
    public bool? UsesRedirectionTo3rdParty { get; set; }

    /// <summary>
    /// IsCard and IsMobile compare PaymentMethod case-insensitively, so "Card" also matches. A null
    /// PaymentMethod gives false.
    /// </summary>
    [JsonIgnore]
    public bool IsCard => string.Equals(PaymentMethod, "card", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public bool IsMobile => string.Equals(PaymentMethod, "mobile", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// DisplayHints.Label is used unless it is null, empty or whitespace. Otherwise the label of
    /// the first DisplayHintsList entry is used, and that value is not whitespace-checked. Example:
    /// DisplayHints.Label "  " with list entries labelled "A" and "B" returns "A". If both sources
    /// are absent, the result is null.
    /// </summary>
    [JsonIgnore]
    public string Label => !string.IsNullOrWhiteSpace(DisplayHints?.Label) ? DisplayHints.Label : DisplayHintsList?.FirstOrDefault()?.Label;

    /// <summary>
    /// Logo uses the same rule as Label but is worked out separately, so the label and the logo can
    /// come from different hint objects.
    /// </summary>
    [JsonIgnore]
    public string Logo => !string.IsNullOrWhiteSpace(DisplayHints?.Logo) ? DisplayHints.Logo : DisplayHintsList?.FirstOrDefault()?.Logo;

    /// <summary>
    /// DisplayOrder uses null coalescing rather than a whitespace test. A DisplayHints whose
    /// DisplayOrder is null falls through to the first list entry. When no order is found, the
    /// result is int.MaxValue. Example: DisplayHints null and an empty list give int.MaxValue,
    /// which sorts after every numbered product in ascending order.
    /// </summary>
    [JsonIgnore]
    public int DisplayOrder => DisplayHints?.DisplayOrder ?? DisplayHintsList?.FirstOrDefault()?.DisplayOrder ?? int.MaxValue;
}

public class WorldlinePaymentProductDisplayHints
{
    [JsonProperty("displayOrder")]
    public int? DisplayOrder { get; set; }

    [JsonProperty("label")]
    public string Label { get; set; }

    [JsonProperty("logo")]
    public string Logo { get; set; }
}

/// <summary>
/// Options for opening a hosted card entry session. Each option is sent only when set.
/// </summary>
public class WorldlineCreateHostedTokenizationRequest
{
    [JsonProperty("askConsumerConsent", NullValueHandling = NullValueHandling.Ignore)]
    public bool? AskConsumerConsent { get; set; }

    [JsonProperty("locale", NullValueHandling = NullValueHandling.Ignore)]
    public string Locale { get; set; }

    [JsonProperty("paymentProductFilters", NullValueHandling = NullValueHandling.Ignore)]
    public WorldlinePaymentProductFilters PaymentProductFilters { get; set; }

    [JsonProperty("variant", NullValueHandling = NullValueHandling.Ignore)]
    public string Variant { get; set; }
}

public class WorldlineCreateHostedTokenizationResponse
{
    [JsonProperty("hostedTokenizationId")]
    public string HostedTokenizationId { get; set; }

    [JsonProperty("hostedTokenizationUrl")]
    public string HostedTokenizationUrl { get; set; }

    [JsonProperty("partialRedirectUrl")]
    public string PartialRedirectUrl { get; set; }

    [JsonProperty("sri")]
    public string Sri { get; set; }

    /// <summary>
    /// Combines the two address forms the reply may carry into one usable URL, or null.
    /// </summary>
    [JsonIgnore]
    public string TokenizationUrl
    {
        get
        {
            // A full HostedTokenizationUrl wins and is returned trimmed. PartialRedirectUrl is
            // then ignored.
            if (!string.IsNullOrWhiteSpace(HostedTokenizationUrl))
            {
                return HostedTokenizationUrl.Trim();
            }

            // Neither address present, or both blank, gives null. Callers must handle null here.
            if (string.IsNullOrWhiteSpace(PartialRedirectUrl))
            {
                return null;
            }

            var url = PartialRedirectUrl.Trim();
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                url = $"https://{url}";
            }

            return url;
        }
    }
}

public class WorldlineTestConnection
{
    [JsonProperty("result")]
    public string Result { get; set; }
}

/// <summary>
/// Payment result returned by the gateway. The computed properties below read into PaymentOutput
/// and StatusOutput and return null whenever an object on the path is missing.
/// </summary>
public class WorldlinePaymentResponse
{
    [JsonProperty("Operations")]
    public List<WorldlineOperationOutput> Operations { get; set; }

    [JsonProperty("hostedCheckoutSpecificOutput")]
    public WorldlineHostedCheckoutSpecificOutput HostedCheckoutSpecificOutput { get; set; }

    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("paymentOutput")]
    public WorldlinePaymentOutput PaymentOutput { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("statusOutput")]
    public WorldlinePaymentStatusOutput StatusOutput { get; set; }

    [JsonIgnore]
    public WorldlineAmountOfMoney Amount => PaymentOutput?.AmountOfMoney;

    [JsonIgnore]
    public string MerchantReference => PaymentOutput?.References?.MerchantReference;

    /// <summary>
    /// The value under References is preferred unless it is null or whitespace. Otherwise
    /// MerchantParameters placed directly on PaymentOutput is returned, which may also be null.
    /// </summary>
    [JsonIgnore]
    public string MerchantParameters => !string.IsNullOrWhiteSpace(PaymentOutput?.References?.MerchantParameters)
        ? PaymentOutput.References.MerchantParameters
        : PaymentOutput?.MerchantParameters;

    /// <summary>
    /// Returns the first non-null product id, checking card, redirect, mobile and SEPA direct debit
    /// outputs in that order. A card id therefore hides any id in the other outputs.
    /// </summary>
    [JsonIgnore]
    public int? PaymentProductId =>
        PaymentOutput?.CardPaymentMethodSpecificOutput?.PaymentProductId
        ?? PaymentOutput?.RedirectPaymentMethodSpecificOutput?.PaymentProductId
        ?? PaymentOutput?.MobilePaymentMethodSpecificOutput?.PaymentProductId
        ?? PaymentOutput?.SepaDirectDebitPaymentMethodSpecificOutput?.PaymentProductId;

    /// <summary>
    /// The card token is used unless it is blank; otherwise the redirect token is returned. Mobile
    /// and SEPA outputs are never consulted, so a token found only there gives null.
    /// </summary>
    [JsonIgnore]
    public string Token =>
        !string.IsNullOrWhiteSpace(PaymentOutput?.CardPaymentMethodSpecificOutput?.Token)
            ? PaymentOutput.CardPaymentMethodSpecificOutput.Token
            : PaymentOutput?.RedirectPaymentMethodSpecificOutput?.Token;

    /// <summary>
    /// Returns the ToString text of the first error only. The result is null when StatusOutput or
    /// Errors is missing or the list is empty.
    /// </summary>
    [JsonIgnore]
    public string ErrorMessage => StatusOutput?.Errors?.FirstOrDefault()?.ToString();
}

/// <summary>
/// AcquiredAmount and AmountOfMoney are both kept. The Amount shortcut on the response reads
/// AmountOfMoney only.
/// </summary>
public class WorldlinePaymentOutput
{
    [JsonProperty("acquiredAmount")]
    public WorldlineAmountOfMoney AcquiredAmount { get; set; }

    [JsonProperty("amountOfMoney")]
    public WorldlineAmountOfMoney AmountOfMoney { get; set; }

    /// <summary>
    /// Only the card output is typed as the derived class with card details. The redirect, mobile
    /// and SEPA outputs share the base type.
    /// </summary>
    [JsonProperty("cardPaymentMethodSpecificOutput")]
    public WorldlineCardPaymentMethodSpecificOutput CardPaymentMethodSpecificOutput { get; set; }

    [JsonProperty("merchantParameters")]
    public string MerchantParameters { get; set; }

    [JsonProperty("mobilePaymentMethodSpecificOutput")]
    public WorldlinePaymentMethodSpecificOutput MobilePaymentMethodSpecificOutput { get; set; }

    [JsonProperty("paymentMethod")]
    public string PaymentMethod { get; set; }

    [JsonProperty("redirectPaymentMethodSpecificOutput")]
    public WorldlinePaymentMethodSpecificOutput RedirectPaymentMethodSpecificOutput { get; set; }

    [JsonProperty("references")]
    public WorldlineOrderReferences References { get; set; }

    [JsonProperty("sepaDirectDebitPaymentMethodSpecificOutput")]
    public WorldlinePaymentMethodSpecificOutput SepaDirectDebitPaymentMethodSpecificOutput { get; set; }
}

public class WorldlinePaymentMethodSpecificOutput
{
    [JsonProperty("authorisationCode")]
    public string AuthorisationCode { get; set; }

    [JsonProperty("paymentOption")]
    public string PaymentOption { get; set; }

    [JsonProperty("paymentProductId")]
    public int? PaymentProductId { get; set; }

    [JsonProperty("token")]
    public string Token { get; set; }
}

/// <summary>
/// Adds card data and the scheme transaction id on top of the shared fields. Lookups of
/// PaymentProductId and Token through this type therefore reach the base properties.
/// </summary>
public class WorldlineCardPaymentMethodSpecificOutput : WorldlinePaymentMethodSpecificOutput
{
    [JsonProperty("card")]
    public WorldlineCardEssentials Card { get; set; }

    [JsonProperty("schemeTransactionId")]
    public string SchemeTransactionId { get; set; }
}

public class WorldlineCardEssentials
{
    [JsonProperty("bin")]
    public string Bin { get; set; }

    [JsonProperty("cardNumber")]
    public string CardNumber { get; set; }

    [JsonProperty("countryCode")]
    public string CountryCode { get; set; }

    [JsonProperty("expiryDate")]
    public string ExpiryDate { get; set; }
}

/// <summary>
/// The flags are nullable, so a field missing from the reply reads as null, not false.
/// StatusCodeChangeDateTime is kept as raw text and is never parsed here.
/// </summary>
public class WorldlinePaymentStatusOutput
{
    [JsonProperty("errors")]
    public List<WorldlineApiError> Errors { get; set; }

    [JsonProperty("isAuthorized")]
    public bool? IsAuthorized { get; set; }

    [JsonProperty("isCancellable")]
    public bool? IsCancellable { get; set; }

    [JsonProperty("isRefundable")]
    public bool? IsRefundable { get; set; }

    [JsonProperty("statusCategory")]
    public string StatusCategory { get; set; }

    [JsonProperty("statusCode")]
    public int? StatusCode { get; set; }

    [JsonProperty("statusCodeChangeDateTime")]
    public string StatusCodeChangeDateTime { get; set; }
}

/// <summary>
/// One operation recorded on a payment. It has its own amount, references and status, but no
/// method-specific output.
/// </summary>
public class WorldlineOperationOutput
{
    [JsonProperty("amountOfMoney")]
    public WorldlineAmountOfMoney AmountOfMoney { get; set; }

    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("paymentMethod")]
    public string PaymentMethod { get; set; }

    [JsonProperty("references")]
    public WorldlineOrderReferences References { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("statusOutput")]
    public WorldlinePaymentStatusOutput StatusOutput { get; set; }
}

public class WorldlineHostedCheckoutSpecificOutput
{
    [JsonProperty("hostedCheckoutId")]
    public string HostedCheckoutId { get; set; }

    [JsonProperty("variant")]
    public string Variant { get; set; }
}

/// <summary>
/// References is left out when null. A null AmountOfMoney is still written as JSON null because
/// that property has no ignore setting.
/// </summary>
public class WorldlineRefundRequest
{
    [JsonProperty("amountOfMoney")]
    public WorldlineAmountOfMoney AmountOfMoney { get; set; }

    [JsonProperty("references", NullValueHandling = NullValueHandling.Ignore)]
    public WorldlineOrderReferences References { get; set; }
}

public class WorldlineRefundResponse
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("refundOutput")]
    public WorldlineRefundOutput RefundOutput { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("statusOutput")]
    public WorldlinePaymentStatusOutput StatusOutput { get; set; }

    /// <summary>
    /// Amount is null when the refund reply lacks RefundOutput.
    /// </summary>
    [JsonIgnore]
    public WorldlineAmountOfMoney Amount => RefundOutput?.AmountOfMoney;
}

/// <summary>
/// Merchant parameters appear here only directly on the output. Unlike the payment response, no
/// helper falls back between this value and the references.
/// </summary>
public class WorldlineRefundOutput
{
    [JsonProperty("amountOfMoney")]
    public WorldlineAmountOfMoney AmountOfMoney { get; set; }

    [JsonProperty("merchantParameters")]
    public string MerchantParameters { get; set; }

    [JsonProperty("paymentMethod")]
    public string PaymentMethod { get; set; }

    [JsonProperty("references")]
    public WorldlineOrderReferences References { get; set; }
}
