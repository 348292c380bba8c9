/*
 * Declares the contract for the plugin's payment logic. It covers per-store settings and their
 * validation, payment product lookup, and payment creation for orders and carts. It also covers
 * status reconciliation, order lookup and references, and nopCommerce's capture, refund, void and
 * recurring cancellation operations. Most operations take a WorldlinePaymentSettings object, which
 * comes from LoadSettingsAsync, or from FindSettingsByWebhookKeyAsync for notifications, while
 * lookups by provider id take a storeId instead. Starting a payment for an order or cart yields a
 * WorldlinePaymentStart. A WorldlinePaymentResponse fetched later by id or by stored reference is
 * what CheckPaymentAsync takes to update the order.
 */
using MelveVo.Plugin.Payments.WorldlinePayment.Domain;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Payments;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Services
{
    public interface IWorldlinePaymentManager
    {
        /// <summary>
        /// Loads the payment plugin settings for the store.
        /// </summary>
        Task<WorldlinePaymentSettings> LoadSettingsAsync(int storeId);

        /// <summary>
        /// Converts plugin settings into API credentials.
        /// </summary>
        WorldlineCredentials GetCredentials(WorldlinePaymentSettings settings);

        /// <summary>
        /// Returns true when the minimum configuration for API calls is available.
        /// </summary>
        bool IsConfigured(WorldlinePaymentSettings settings);

        /// <summary>
        /// Returns true when settings point to Worldline's sandbox environment.
        /// </summary>
        bool IsTestMode(WorldlinePaymentSettings settings);

        /// <summary>
        /// Builds the notification URL for the supplied settings context.
        /// </summary>
        string GetWebhookUrl(WorldlinePaymentSettings settings);

        /// <summary>
        /// Executes an API call to validate merchant credentials.
        /// </summary>
        Task TestConnectionAsync(WorldlinePaymentSettings settings);

        /// <summary>
        /// Finds settings by webhook key.
        /// </summary>
        Task<WorldlinePaymentSettings> FindSettingsByWebhookKeyAsync(string webhookKey, int currentStoreId);

        /// <summary>
        /// Loads available Worldline payment products for checkout.
        /// </summary>
        Task<IList<WorldlinePaymentProduct>> GetAvailableProductsAsync(WorldlinePaymentSettings settings, decimal amount,
            string currencyCode, string locale, string billingCountry, bool recurring);

        /// <summary>
        /// Loads available Worldline payment products for a shopping cart.
        /// </summary>
        Task<IList<WorldlinePaymentProduct>> GetAvailableProductsForCartAsync(WorldlinePaymentSettings settings,
            IList<ShoppingCartItem> cart, Customer customer);

        /// <summary>
        /// Returns availability for the cart as one WorldlineProductAvailability object rather than
        /// the plain product list that GetAvailableProductsForCartAsync gives.
        /// </summary>
        Task<WorldlineProductAvailability> GetProductAvailabilityForCartAsync(WorldlinePaymentSettings settings,
            IList<ShoppingCartItem> cart, Customer customer);

        /// <summary>Loads all Worldline payment products.</summary>
        Task<IList<WorldlinePaymentProduct>> GetAllProductsAsync(WorldlinePaymentSettings settings);

        /// <summary>
        /// Takes only settings, so the currency codes it returns depend on no cart, customer or
        /// amount.
        /// </summary>
        Task<IList<string>> GetCurrenciesWithoutProductsAsync(WorldlinePaymentSettings settings);

        /// <summary>
        /// Determines whether a Worldline product id is enabled.
        /// </summary>
        bool IsMethodEnabled(WorldlinePaymentSettings settings, int productId);

        /// <summary>
        /// Returns enabled Worldline product ids.
        /// </summary>
        IList<int> GetEnabledProductIds(WorldlinePaymentSettings settings);

        /// <summary>
        /// Gets the selected payment method from a nopCommerce order.
        /// </summary>
        WorldlineMethodSelection GetSelectionFromOrder(Order order);

        /// <summary>
        /// Creates a hosted page for saving cards or reusable payment data.
        /// </summary>
        Task<WorldlineCreateHostedTokenizationResponse> CreateHostedTokenizationAsync(WorldlinePaymentSettings settings, string locale, IList<int> cardProductIds);

        /// <summary>
        /// Returns an amount together with a nopCommerce Currency, starting from a currency code
        /// string; the order-based variant below takes its currency context from an Order instead.
        /// </summary>
        Task<(decimal amount, Currency currency)> GetCurrencyAmountAsync(decimal amount, string currencyCode,
            bool supportMultiCurrency);

        Task<(decimal amount, Currency currency)> GetCurrencyAmountFromOrderAsync(decimal amount, Order order,
            bool supportMultiCurrency);

        /// <summary>
        /// Starts a payment for a nopCommerce order.
        /// </summary>
        Task<WorldlinePaymentStart> CreatePaymentForOrderAsync(Order order, Customer customer, Store store,
            string returnUrl, WorldlineMethodSelection selection = null);

        /// <summary>
        /// Starts a payment for a shopping cart.
        /// </summary>
        Task<WorldlinePaymentStart> CreatePaymentForCartAsync(IList<ShoppingCartItem> cart, Customer customer, Store store,
            Guid orderGuid, string returnUrl, WorldlineMethodSelection selection = null);

        /// <summary>
        /// Creates a follow-up payment for a recurring order from nopCommerce's
        /// ProcessPaymentRequest and the initial Order, and returns the provider's payment response
        /// rather than a nopCommerce result type.
        /// </summary>
        Task<WorldlinePaymentResponse> CreateRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest,
            Order initialOrder, WorldlinePaymentSettings settings);

        /// <summary>
        /// Payment and hosted checkout lookups by provider id take a storeId rather than a settings
        /// object.
        /// </summary>
        Task<WorldlinePaymentResponse> GetPaymentAsync(string paymentId, int storeId);

        Task<WorldlineGetHostedCheckoutResponse> GetHostedCheckoutAsync(string hostedCheckoutId, int storeId);

        /// <summary>
        /// Loads a payment by its stored reference.
        /// </summary>
        Task<(WorldlinePaymentResponse response, bool isCancelled)> GetPaymentByReferenceAsync(
            WorldlinePaymentReference reference, int storeId);

        /// <summary>
        /// Applies a Worldline payment status to the nopCommerce order.
        /// </summary>
        Task CheckPaymentAsync(WorldlinePaymentResponse payment, Order order);

        /// <summary>
        /// Takes the order GUID as a string, while GetOrderGuid yields it as a nullable Guid.
        /// </summary>
        Task<Order> GetNopCommerceOrderAsync(string orderGuidStr);

        Task<Order> GetOrderByPaymentIdAsync(string paymentId);

        /// <summary>
        /// The nullable return allows for a payment that carries no order GUID.
        /// </summary>
        Guid? GetOrderGuid(WorldlinePaymentResponse payment);

        /// <summary>
        /// Reads a single metadata value from the payment by key.
        /// </summary>
        string GetMetadata(WorldlinePaymentResponse payment, string key);

        /// <summary>
        /// Extracts a Worldline payment id from an operation id.
        /// </summary>
        string GetPaymentId(string operationId);

        /// <summary>
        /// The reference read here is the one GetPaymentByReferenceAsync takes, and
        /// SaveOrderReferenceAsync below stores it on the order.
        /// </summary>
        Task<WorldlinePaymentReference> GetOrderReferenceAsync(Order order);

        Task SaveOrderReferenceAsync(Order order, WorldlinePaymentReference reference);

        /// <summary>
        /// Capture, refund, void and recurring cancellation take and return nopCommerce's own
        /// payment request and result types.
        /// </summary>
        Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);

        Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);

        Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);

        Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest);

        /// <summary>
        /// Recurring checks exist for both a placed order and an unplaced cart, matching the order
        /// and cart variants of payment creation.
        /// </summary>
        Task<bool> IsRecurringOrderAsync(Order order);

        Task<bool> IsRecurringCartAsync(IList<ShoppingCartItem> cart);

        /// <summary>
        /// Adds a nopCommerce order note.
        /// </summary>
        Task SaveOrderNoteAsync(Order order, string note, bool error = false, bool displayToCustomer = false);
    }
}
