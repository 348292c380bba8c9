/*
 * Holds the plugin's shared strings and limits: API and script addresses, SDK identification
 * values, session, cache, order-attribute and metadata keys, route names and URL fragments,
 * webhook header names and redirect parameters. Every member is an expression-bodied property, so
 * each value is rebuilt on every read. Many values are formed by prepending PluginLog.LogPrefix,
 * so they share one prefix and differ only by suffix. GetApiBaseUrl chooses the environment, and
 * RouteProvider maps the route members.
 */
namespace MelveVo.Plugin.Payments.WorldlinePayment;

/// <summary>
/// Represents constants for the Worldline plugin
/// </summary>
public static class WorldlineDefaults
{
    #region API endpoints

    public static string TestApiBaseUrl => "https://payment.preprod.direct.worldline-solutions.com/bp";

    public static string LiveApiBaseUrl => "https://payment.direct.worldline-solutions.com/bp";

    public static string ApiVersionPath => "/v2/";

    public static string TokenizerScriptPath => "/client/payment/js/hosted-tokenization.min.js";

    /// <summary>
    /// Returns the API base URL for the sandbox (test) or live environment
    /// </summary>
    /// <param name="useSandbox">True for the sandbox (test) environment, otherwise the live environment</param>
    /// <returns>API base URL</returns>
    public static string GetApiBaseUrl(bool useSandbox)
    {
        // An environment variable overrides both built-in addresses. Its trailing slashes are
        // trimmed first, and a value that is empty or made only of slashes falls back to the
        // sandbox or live address. For example, a set value ending in "/bp/" is returned ending in
        // "/bp", and a value of "//" trims to empty and is ignored.
        return Environment.GetEnvironmentVariable("WORLDLINE_API_URL")?.TrimEnd('/') is { Length: > 0 } url ? url : useSandbox ? TestApiBaseUrl : LiveApiBaseUrl;
    }

    /// <summary>
    /// Returns the URL of the Worldline hosted tokenization script for the given environment
    /// </summary>
    /// <param name="useSandbox">True for the sandbox (test) environment, otherwise the live environment</param>
    /// <returns>Tokenizer script URL</returns>
    public static string GetTokenizerScriptUrl(bool useSandbox)
    {
        // The base URL carries no trailing slash and the path starts with one, so the joined URL
        // has exactly one slash between them.
        return $"{GetApiBaseUrl(useSandbox)}{TokenizerScriptPath}";
    }

    #endregion

    #region SDK identification

    public static string Integrator => "MelveVo";

    public static string PluginName => "WorldlinePayment";

    public static string SdkIdentifier => $"nopCommerce/{PluginLog.ReleaseVersion}";

    public static string ShoppingCartName => "nopCommerce";

    public static string ShoppingCartVersion => "1.0";

    #endregion

    #region Hosted tokenization

    public static string SessionToken => $"{PluginLog.LogPrefix}SessionToken";

    public static string CardsMethodId => "DEFAULT";

    public static string CardsProductGroup => "cards";

    #endregion

    #region Constants

    /// <summary>
    /// Hidden form field names
    /// </summary>
    public static string MethodFieldName => "Worldline_MethodId";

    public static string CardTokenFieldName => "Worldline_CardToken";

    public static string BrowserDataFieldName => "Worldline_BrowserData";

    public static string MethodCustomValue => "withToken";

    /// <summary>
    /// Session keys
    /// </summary>
    public static string CardTokenSessionKey => $"{PluginLog.LogPrefix}CardToken";

    public static string BrowserDataSessionKey => $"{PluginLog.LogPrefix}BrowserData";

    #endregion

    #region Payment methods cache

    /// <summary>
    /// All three cache keys share the MethodsCache- stem after the prefix and differ only in the
    /// final segment.
    /// </summary>
    public static string MethodsCacheKey => $"{PluginLog.LogPrefix}MethodsCache-All";

    public static string AllMethodsCacheKey => $"{PluginLog.LogPrefix}MethodsCache-AllQuery";

    public static string CurrencyMethodsCacheKey => $"{PluginLog.LogPrefix}MethodsCache-CurrencyQuery";

    public static int MethodsCacheMinutes => 30;

    public static string NoMethodsWarningCacheKey => $"{PluginLog.LogPrefix}MethodsCache-NoMethodsWarning";

    #endregion

    #region Markets

    /// <summary>
    /// Each entry is a country code and a currency code separated by a pipe. A new array is created
    /// on every read, so a caller that changes it does not affect later reads.
    /// </summary>
    public static string[] SampleMarkets => new [] { "AU|AUD", "BE|EUR", "BR|BRL", "CA|CAD", "DE|EUR", "NL|EUR", "NZ|NZD", "PL|PLN", "PT|EUR", "SE|SEK", "US|USD", };

    #endregion

    #region Gen2 payment methods

    public static int ApplePayProductId => 302;

    public static int GooglePayProductId => 320;

    #endregion

    #region Order attributes

    public static string PaymentIdAttribute => $"{PluginLog.LogPrefix}PaymentId";

    public static string OrderReferenceAttribute => $"{PluginLog.LogPrefix}OrderReference";

    public static string OrderAttemptAttribute => $"{PluginLog.LogPrefix}OrderAttempt";

    /// <summary>
    /// The doubled braces leave a literal {0} in the result, so the value is a format template that
    /// needs string.Format with an identifier before it is used as a key.
    /// </summary>
    public static string RefundInProgressCacheKey => $"{PluginLog.LogPrefix}RefundInProgress-{{0}}";

    #endregion

    #region Metadata

    public static string MetadataOrderGuid => $"{PluginLog.LogPrefix}OrderGuid";

    public static string MetadataCustomerGuid => $"{PluginLog.LogPrefix}CustomerGuid";

    public static string MetadataStoreId => $"{PluginLog.LogPrefix}StoreId";

    public static string MetadataMode => $"{PluginLog.LogPrefix}Mode";

    #endregion

    #region Routes

    public static string RedirectHandlerRoute => "Plugin.Payments.Worldline.RedirectHandler";

    public static string RedirectHandlerUrl => PluginLog.LogPrefix + "redirect";

    public static string StartPaymentRoute => "Plugin.Payments.Worldline.StartPayment";

    public static string StartPaymentUrl => PluginLog.LogPrefix + "start";

    public static string ReturnHandlerRoute => "Plugin.Payments.Worldline.ReturnHandler";

    public static string ReturnHandlerUrl => PluginLog.LogPrefix + "return";

    public static string WebhookRoute => "Plugin.Payments.Worldline.Webhook";

    /// <summary>
    /// Lower-cases the prefix, unlike the redirect, start and return fragments, and is mapped
    /// without the language pattern.
    /// </summary>
    public static string WebhookUrl => $"{PluginLog.LogPrefix.ToLower()}webhook";

    /// <summary>
    /// Path fragments of the webhook routes of earlier versions
    /// </summary>
    public static string WebhookPathFragment => "Plugins/PaymentWorldline/Webhook";

    public static string LegacyWebhookPathFragment => "Plugins/Worldline/Webhook";

    /// <summary>
    /// The host's route of the completed checkout (takes orderId)
    /// </summary>
    public static string ProcessPaymentResult => "CheckoutCompleted";

    public static string ClientLogRoute => "Plugin.Payments.Worldline.ClientLog";

    /// <summary>
    /// Lower-cased like the webhook fragment, but mapped under the language pattern.
    /// </summary>
    public static string ClientLogUrl => $"{PluginLog.LogPrefix.ToLower()}clientlog";

    #endregion

    #region Client logging

    /// <summary>
    /// Maximum length of a client log line
    /// </summary>
    public static int ClientLogMaxLength => 700;

    #endregion

    #region Webhooks

    /// <summary>
    /// Header names keep the prefix's original casing, whereas the webhook and client log URLs use
    /// a lower-cased prefix.
    /// </summary>
    public static string WebhookSignatureHeader => $"{PluginLog.LogPrefix}Signature";

    public static string WebhookKeyIdHeader => $"{PluginLog.LogPrefix}Key-Id";

    public static string WebhookVerificationHeader => $"{PluginLog.LogPrefix}Verification-Request";

    #endregion

    #region Redirect payment method

    /// <summary>
    /// Unlike the two parameters below, this name carries no prefix.
    /// </summary>
    public static string ReturnMacParameter => "RETURNMAC";

    public static string HostedCheckoutIdParameter => $"{PluginLog.LogPrefix}HOSTEDCHECKOUTID";

    public static string PaymentIdParameter => $"{PluginLog.LogPrefix}PAYMENTID";

    /// <summary>
    /// Read together with the delay below: six attempts at 500 ms each add up to 3000 ms of waiting
    /// if every attempt waits once.
    /// </summary>
    public static int OrderLookupRetries => 6;

    public static int OrderLookupDelayMs => 500;

    /// <summary>
    /// Upper bound, in characters, for the merchant reference.
    /// </summary>
    public static int MerchantReferenceMaxLength => 40;

    #endregion

    public static string OrderPlaceholder => $"{PluginLog.LogPrefix}OrderPlaceholder";
}
