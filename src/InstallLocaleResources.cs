/*
 * Builds a table of the plugin's locale resource names and their English texts, and writes it
 * through the host's localization service. Install and update run the same pass: each name under a
 * host prefix is checked first and dropped when the host already has a text for it, and every
 * remaining name is then added or overwritten. Uninstall deletes by name prefix and does nothing
 * for a blank prefix. The service is resolved through the engine context, so that context must be
 * initialized before any of these methods runs.
 */
using MelveVo.Plugin.Payments.WorldlinePayment.Domain;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;
using static MelveVo.Plugin.Payments.WorldlinePayment.Components.WorldlineConstants;

namespace MelveVo.Plugin.Payments.WorldlinePayment;

/// <summary>
/// Installs, updates and removes the plugin's locale resources (English texts)
/// </summary>
public static class InstallLocaleResources
{
    #region Fields

    /// <summary>
    /// Prefix of the configuration page's labels, e.g. Admin + "UseSandbox" gives
    /// "Admin.MelveVo.Plugin.Payments.WorldlinePayment.UseSandbox".
    /// </summary>
    private const string Admin = "Admin.MelveVo.Plugin.Payments.WorldlinePayment.";

    /// <summary>
    /// Texts of the host that the plugin reads: added only where the host has none
    /// </summary>
    private static readonly string[] _hostResourcePrefixes = ["Checkout."];

    #endregion

    #region Utilities

    /// <summary>
    /// Returns a new dictionary on each call, so names that AddOrUpdateAsync drops in one pass are
    /// back in the next. The names use several prefixes: Admin..., Enums..., Plugins.Payments...,
    /// Plugins.Worldline... and Checkout. The enum names are built from the type's full name
    /// followed by the value's name. With indexer assignment, a repeated name keeps its last text
    /// instead of throwing.
    /// </summary>
    private static Dictionary<string, string> GetResources() => new()
    {
        //configuration page (ConfigurationModel)
        [Admin + "UseSandbox"] = "Use sandbox",
        [Admin + "MerchantId"] = "Merchant ID (PSPID)",
        [Admin + "ApiKey"] = "API key",
        [Admin + "ApiSecret"] = "API secret",
        [Admin + "WebhookUrl"] = "Webhook URL",
        [Admin + "WebhookKey"] = "Webhook key",
        [Admin + "WebhookSecret"] = "Webhook secret",
        [Admin + "Variant"] = "Template variant",
        [Admin + "TransactMode"] = "Transaction mode",
        [Admin + "MarkCaptureRequestedAsPaid"] = "Mark a requested capture as paid",
        [Admin + "PaymentFlow"] = "Payment flow",
        [Admin + "EnabledMethods"] = "Enabled payment methods",
        [Admin + "CreateOrderMode"] = "Create the order",
        [Admin + "SkipPaymentInfo"] = "Skip the payment info page",
        [Admin + "SupportMultiCurrency"] = "Pay in the customer's currency",
        [Admin + "SendOrderLines"] = "Send the order lines",
        [Admin + "MerchantReference"] = "Merchant reference",
        [Admin + "RedirectionTip"] = "Text above the payment",
        [Admin + "AdditionalFee"] = "Additional fee",
        [Admin + "AdditionalFeePercentage"] = "Additional fee as a percentage",
        [Admin + "showDebugInfo"] = "Write a debug log",
        [Admin + "StoreUrl"] = "Store URL",
        [Admin + "SerialNumber"] = "Serial number",

        //setting values (the host's names of enum values)
        [$"Enums.{typeof(TransactMode)}.{TransactMode.Authorize}"] = "Authorize only",
        [$"Enums.{typeof(TransactMode)}.{TransactMode.AuthorizeAndCapture}"] = "Authorize and capture",
        [$"Enums.{typeof(CreateOrderMode)}.{CreateOrderMode.BeforePayment}"] = "Before the payment",
        [$"Enums.{typeof(CreateOrderMode)}.{CreateOrderMode.AfterPayment}"] = "After the payment",
        [$"Enums.{typeof(PaymentFlow)}.{PaymentFlow.DirectCheckout}"] = "On the store page",
        [$"Enums.{typeof(PaymentFlow)}.{PaymentFlow.HostedCheckout}"] = "On the Worldline page",

        //configuration messages
        [WorldlineLocaleResourceNames.WebhookRouteDeprecated] = "The webhook URL uses an old route: set the URL shown here as the webhook endpoint in the Worldline merchant portal.",
        [WorldlineLocaleResourceNames.EnabledMethodsRequired] = "No payment method is selected: every method Worldline offers will be shown.",
        [WorldlineLocaleResourceNames.CredentialsRequired] = "Enter the merchant ID, API key and API secret to connect to Worldline.",
        [WorldlineLocaleResourceNames.WebhookSecretRequired] = "Enter the webhook key and secret so that Worldline can notify the store of payment changes.",
        [WorldlineLocaleResourceNames.ProductsFailed] = "The Worldline payment methods could not be loaded: {0}",
        [WorldlineLocaleResourceNames.NoProducts] = "Worldline offers no payment method for this account.",
        [WorldlineLocaleResourceNames.CurrencyNoProducts] = "Worldline offers no payment method for these currencies: {0}",
        [WorldlineLocaleResourceNames.ConnectionTest] = "Connected to Worldline (test environment).",
        [WorldlineLocaleResourceNames.ConnectionLive] = "Connected to Worldline (live environment).",
        [WorldlineLocaleResourceNames.ConnectionFailed] = "The connection to Worldline failed: {0}",

        //licence
        [WorldlineLocaleResourceNames.LicenceStatusPrefix + LicenseStatus.Unregistered] = "The plugin is not registered: enter the serial number of your licence on the configuration page.",
        [WorldlineLocaleResourceNames.LicenceStatusPrefix + LicenseStatus.Expired] = "The licence of the plugin has expired.",
        [WorldlineLocaleResourceNames.LicenceStatusPrefix + LicenseStatus.BadProof] = "The licence of the plugin could not be verified.",
        [WorldlineLocaleResourceNames.LicenceStatusPrefix + LicenseStatus.BadSerialNumber] = "The serial number of the plugin was refused by the licence server.",
        [WorldlineLocaleResourceNames.LicenceStatusPrefix + LicenseStatus.Development] = "The plugin runs under a development licence.",
        [WorldlineLocaleResourceNames.LicenceStatusPrefix + LicenseStatus.ContactToSupport] = "The licence of the plugin needs attention: please contact support.",
        [WorldlineLocaleResourceNames.LicenceStatusPrefix + LicenseStatus.TrialExpired] = "The trial period of the plugin has expired.",
        [WorldlineLocaleResourceNames.LicenceRegistrationRefused] = "The licence server refused the registration: {0}",
        [WorldlineLocaleResourceNames.LicenceTrialRefused] = "The licence server refused to extend the trial period: {0}",
        ["Plugins.MelveVo.WorldlinePayment.Licence.TrialExtended"] = "The trial period has been extended.",

        //checkout
        ["Plugins.Payments.WorldlinePayment.PaymentMethodDescription"] = "Pay by card or another method with Worldline.",
        ["Plugins.Payments.WorldlinePayment.PaymentProductRequired"] = "Please select a payment method.",
        ["Plugins.Payments.WorldlinePayment.WrongOrder"] = "This order does not match the payment that was started. Please start the payment again.",
        ["Plugins.Worldline.Settings.NotConfigured"] = "Payment with Worldline is not available: the plugin is not configured.",
        ["Plugins.Worldline.Payment.EmptyCart"] = "Your shopping cart is empty.",
        ["Plugins.Worldline.Payment.OrderTotalNotAvailable"] = "The order total could not be calculated.",
        ["Plugins.Worldline.Payment.BillingAddressRequired"] = "Please enter a billing address.",
        ["Plugins.Worldline.Payment.NoProductsAvailable"] = "Worldline offers no payment method for the currency {0}.",
        ["Plugins.Worldline.Payment.MyCreditCard"] = "Credit or debit card",
        ["Plugins.Worldline.RedirectionTip.Direct"] = "Choose a payment method and enter your card details below.",
        ["Plugins.Worldline.RedirectionTip.Redirect"] = "You will be redirected to the Worldline payment page to complete the payment.",
        ["Checkout.MinOrderSubtotalAmount"] = "Minimum order sub-total amount is {0}",
        ["Checkout.MinOrderTotalAmount"] = "Minimum order total amount is {0}",
        ["Admin.Payments.WorldlinePayment.Error.EmptyCart"] = "The shopping cart is empty.",
        ["Admin.Payments.WorldlinePayment.Error.OrderTotalCalculationError"] = "The order total could not be calculated.",
        ["Admin.Payments.WorldlinePayment.Error.CardTokenNotFound"] = "The card details were not found. Please enter the card again.",
        ["MelveVo.Plugins.Payments.WorldlinePayment.Error.Initialization"] = "The Worldline payment methods could not be loaded: {0}",
        ["Nop.Plugin.Payments.Worldline.Order.PaymentMethod.Description"] = "Worldline payment method",

        //payment pages
        [ResourceKeys.PaymentCancelledMessage] = "The payment was cancelled.",
        [ResourceKeys.AuthorizationDeclinedMessage] = "The payment was declined.",
        [ResourceKeys.FinishingOrderPaymentPendingMessage] = "The payment is not completed yet. The order will be updated as soon as Worldline confirms it.",
        [ResourceKeys.AuthorizationFailedNoCartMessage] = "The payment was confirmed, but the order could not be placed: the shopping cart is empty. Please contact us.",
        [ResourceKeys.AuthorizationFailedNoOrderAmountMessage] = "The payment was confirmed, but the order could not be placed: the order total could not be calculated. Please contact us.",
        [ResourceKeys.AuthorizationFailedAfterPaymentMessage] = "The order could not be completed with this payment. Please contact us.",
        [ResourceKeys.AuthorizationFailedAfterPaymentAddingDetailMessage] = "The payment was confirmed, but the order could not be placed: {0}",
        [ResourceKeys.ErrorWhileProcessingReasonMessage] = "An error occurred while processing the payment: {0}",
        [ResourceKeys.AuthorizationFailedErrorMessage] = "Try the payment again",
        [ResourceKeys.OrderAlreadyFinishedMessage] = "The payment of order {0} is already finished (payment status: {1}).",
        [ResourceKeys.TheAuthorizationHasNotBeenApprovedAndhasbeenDeclinedMessage] = "The payment was not approved: {0}",
        [ResourceKeys.ReturnToCheckoutMessage] = "Return to the checkout",
        [ResourceKeys.BillingAddressNotSetMessage] = "Please enter a billing address before paying.",
        [ResourceKeys.NoPaymentMethodUserMessage] = "Please select a payment method.",
        [ResourceKeys.FatalErrorMessage] = "An unexpected error occurred with the payment.",
        [ResourceKeys.CustomerNotFoundMessage] = "The customer {0} was not found.",
        [ResourceKeys.BackToDetailsMessage] = "Back to the order",
        [ResourceKeys.BackToCartMessage] = "Back to the shopping cart",
        [ResourceKeys.NoDetailsMessage] = "The details of the payment could not be retrieved.",
        [ResourceKeys.CancelledPaymentMessage] = "The payment was cancelled. You can choose another payment method.",
        [ResourceKeys.AuthorizationFailedMessage] = "The payment could not be confirmed: {0}",
        [ResourceKeys.PaymentAlreadyFinishedMessage] = "The payment of order {0} is completed.",

        //order notes
        [LocaleStringKeys.Token.Note] = "The payment token was stored for the next recurring payments.",
        [LocaleStringKeys.Transaction.Header] = "Worldline transaction",
        [LocaleStringKeys.Transaction.Status] = "Payment status",
        [LocaleStringKeys.Transaction.TransactionId] = "Transaction ID",
        [LocaleStringKeys.Transaction.Mode] = "Mode",
        [LocaleStringKeys.Transaction.WorldlineStatus] = "Worldline status",
        [LocaleStringKeys.Transaction.WorldlineCode] = "Worldline status code",
        [LocaleStringKeys.Transaction.Category] = "Status category",
        [LocaleStringKeys.Transaction.Type] = "Payment method",
        [LocaleStringKeys.Transaction.Product] = "Payment product",
        [LocaleStringKeys.Transaction.Attempted] = "Amount",
        [LocaleStringKeys.Transaction.Authorized] = "Authorized",
        [LocaleStringKeys.Transaction.Captured] = "Captured",
        [LocaleStringKeys.Transaction.MerchantReferenceTrunc] = "Merchant reference",
        [LocaleStringKeys.Transaction.WorldlineAuth] = "Authorization code",
        [LocaleStringKeys.Transaction.RecurringReady] = "A token was issued: the next recurring payments can be charged.",
        [LocaleStringKeys.Transaction.Cancellable] = "Cancellable",
        [LocaleStringKeys.Transaction.Refundable] = "Refundable",
        [LocaleStringKeys.Transaction.Changed] = "Status changed on",
        [LocaleStringKeys.Catalog.Test] = "Test",
        [LocaleStringKeys.Catalog.Live] = "Live",
        [LocaleStringKeys.Catalog.Error] = "Error",
        [LocaleStringKeys.Card.Found] = "Card number",
        [LocaleStringKeys.Card.Expiry] = "Card expiry date",
        [LocaleStringKeys.Card.Country] = "Card country"
    };

    /// <summary>
    /// Adds or updates the plugin's resources; the host's texts are only added where missing
    /// </summary>
    private static async Task AddOrUpdateAsync()
    {
        // Resolved through the engine context, so that context must be initialized first, as the
        // host's Build does before installing.
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        // A fresh copy that this pass may trim without changing what GetResources returns next
        // time.
        var resources = GetResources();

        // Only names under a host prefix are checked, using an ordinal, case-sensitive match, so
        // "checkout.X" would not match. ToList copies the names first because entries are removed
        // from the dictionary inside the loop, which would break enumeration of its live key
        // collection.
        foreach (var name in resources.Keys.Where(name => _hostResourcePrefixes.Any(prefix => name.StartsWith(prefix, StringComparison.Ordinal))).ToList())
        {
            var text = await localizationService.GetResourceAsync(name);
            // A text counts as present unless it is empty or equals its own name, ignoring case.
            // For example, if "Checkout.MinOrderTotalAmount" already reads "Minimum order total
            // amount is {0}", the host's text stays and the plugin's entry is dropped; a reply
            // equal to the name keeps the plugin's text so that it is added.
            if (!string.IsNullOrEmpty(text) && !string.Equals(text, name, StringComparison.OrdinalIgnoreCase))
                resources.Remove(name);
        }

        // Every remaining entry is added if missing and overwritten if present, so the plugin's
        // own texts are renewed on each pass.
        await localizationService.AddOrUpdateLocaleResourceAsync(resources);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Installs the plugin's resources
    /// </summary>
    public static Task InstallAsync()
    {
        // Runs the same pass as UpdateAsync, so installing twice still leaves one entry per name.
        return AddOrUpdateAsync();
    }

    /// <summary>
    /// Updates the plugin's resources (adds the missing ones, renews the texts of the others)
    /// </summary>
    public static Task UpdateAsync()
    {
        // Runs the same pass as install, so an update also overwrites any text changed under the
        // plugin's names since the last pass.
        return AddOrUpdateAsync();
    }

    /// <summary>
    /// Deletes the resources whose names start with a prefix
    /// </summary>
    /// <param name="prefix">Prefix of the resource names; nothing is deleted when it is empty</param>
    public static async Task UnInstallAsync(string prefix)
    {
        // Null, empty or whitespace returns before the service is even resolved.
        if (string.IsNullOrWhiteSpace(prefix))
            return;

        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        // Removes only names under this one prefix. The plugin's names use several prefixes, so
        // removing all of them takes one call per prefix.
        await localizationService.DeleteLocaleResourcesAsync(prefix);
    }

    #endregion
}
