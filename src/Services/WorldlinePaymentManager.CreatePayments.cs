/*
 * Builds Worldline payment requests and reads payments back. Starting a payment, whether for a
 * saved order or for a cart whose order is created later, follows one path. The amount is
 * converted and rounded for the currency, and a WorldlineOrder is built with the customer,
 * addresses, references and optional cart lines. The available products are picked, and everything
 * goes to CreateStartAsync. Later cycles of a recurring order are charged directly through the API
 * client, using a stored card token or the first payment's id. Every API call takes its
 * credentials from the settings of the order's store.
 */
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;
using Nop.Core;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.Models.Extensions;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Tax;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Services
{
    public partial class WorldlinePaymentManager : IWorldlinePaymentManager
    {
        #region Start payment

        /// <summary>
        /// Starts a payment for an order that already exists. Each call raises the order's attempt
        /// counter and saves it before the request is built, so every retry sends a different
        /// merchant reference. With nothing stored yet the counter reads 0 and the attempt is 1;
        /// the next call sends 2.
        /// </summary>
        public virtual async Task<WorldlinePaymentStart> CreatePaymentForOrderAsync(Order order, Customer customer, Store store, string returnUrl, WorldlineMethodSelection selection = null)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            var settings = await LoadSettingsAsync(order.StoreId);

            //calculate amount and addresses
            var (amount, currency) = await GetCurrencyAmountFromOrderAsync(order.OrderTotal, order, settings.SupportMultiCurrency);
            // The amount is rounded for the currency code before anything else uses it, so the
            // amount sent, the product lookup and the line items all work from the same value.
            amount = WorldlineAmountOfMoney.RoundAmount(amount, currency.CurrencyCode);

            var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
            // No shipping address is read when the order has none. Shipping is only added below
            // when the converted address is not null.
            var shippingAddress = order.ShippingAddressId.HasValue ? await _addressService.GetAddressByIdAsync(order.ShippingAddressId.Value) : null;

            //customer language
            var locale = await GetWorldlineLocaleForCurrentLanguageAsync(order.CustomerLanguageId);

            //attempt counter
            var attemptCounter = await _genericAttributeService.GetAttributeAsync<int>(order, WorldlineDefaults.OrderAttemptAttribute, order.StoreId);
            var attempt = attemptCounter + 1;
            await _genericAttributeService.SaveAttributeAsync(order, WorldlineDefaults.OrderAttemptAttribute, attempt, order.StoreId);

            //order
            var worldlineOrder = new WorldlineOrder
            {
                AmountOfMoney = WorldlineAmountOfMoney.Create(amount, currency.CurrencyCode),
                Customer = await GetHostedCustomerAsync(customer, billingAddress, locale),
                References = new WorldlineOrderReferences
                {
                    MerchantReference = BuildMerchantReference(settings, order.CustomOrderNumber, attempt),
                    MerchantParameters = BuildCreationMetadata(order.OrderGuid, customer, store, CreateOrderMode.BeforePayment.ToString())
                }
            };

            //shipping address
            var shippingAddressInfo = await ConvertAddressPersonalAsync(shippingAddress);
            // The metadata above marks this payment as BeforePayment, while cart payments use
            // AfterPayment, next to the order guid, customer and store.
            if (shippingAddressInfo != null)
                worldlineOrder.Shipping = new WorldlineShipping { Address = shippingAddressInfo };

            //cart
            if (settings.SendOrderLines)
            {
                var lineItems = await GetOrderLineItemsAsync(order, amount, currency, settings.SupportMultiCurrency);
                // Line items are sent only when SendOrderLines is set. They are built from the
                // order using the rounded amount and the currency.
                BuildShoppingCart(worldlineOrder, lineItems);
            }

            //selection
            if (selection == null)
                selection = GetSelectionFromOrder(order);

            //products
            var recurring = await IsRecurringOrderAsync(order);
            // The products offered depend on the rounded amount, the currency, and the billing
            // country, which is null when there is no customer or billing address. They also
            // depend on whether the order is recurring.
            var products = await GetAvailableProductsAsync(settings, amount, currency.CurrencyCode, locale, worldlineOrder.Customer?.BillingAddress?.CountryCode, recurring);

            //log
            if (_showDebugInfo)
            {
                await LogMessageAsync($"Create payment: CreateOrderMode.BeforePayment (orderId={order.Id}, amount={worldlineOrder.AmountOfMoney}, merchantReference={worldlineOrder.References.MerchantReference}, paymentFlow={settings.PaymentFlow}, method={selection.Method ?? "none"}, cardTokenizationAvailable={(selection.HasCardToken ? "yes" : "no")}, recurring={recurring}, checkoutCartItems={worldlineOrder.ShoppingCart?.Items?.Count ?? 0})");
            }

            // The selection passed here is taken from the order when the caller gave none.
            return await CreateStartAsync(settings, worldlineOrder, returnUrl, locale, selection, recurring, products);
        }

        /// <summary>
        /// Starts a payment before the order exists, from the cart and the caller's order guid. A
        /// null or empty cart, or a total that can't be computed, throws a NopException with a
        /// localized message. The total includes the payment method's additional fee and is
        /// converted from the working currency. The merchant reference is built from the guid
        /// alone, with no attempt counter.
        /// </summary>
        public virtual async Task<WorldlinePaymentStart> CreatePaymentForCartAsync(IList<ShoppingCartItem> cart, Customer customer, Store store, Guid orderGuid, string returnUrl, WorldlineMethodSelection selection = null)
        {
            if (cart == null || !cart.Any())
                throw new NopException(await _localizationService.GetResourceAsync("Admin.Payments.WorldlinePayment.Error.EmptyCart"));
            var settings = await LoadSettingsAsync(store.Id);
            var (orderTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, usePaymentMethodAdditionalFee: true);

            if (!orderTotal.HasValue)
                throw new NopException(await _localizationService.GetResourceAsync("Admin.Payments.WorldlinePayment.Error.OrderTotalCalculationError"));

            //calculate amount and addresses
            var workingCurrency = await _workContext.GetWorkingCurrencyAsync();
            var (amount, currency) = await GetCurrencyAmountAsync(orderTotal.Value, workingCurrency.CurrencyCode, settings.SupportMultiCurrency);
            amount = WorldlineAmountOfMoney.RoundAmount(amount, currency.CurrencyCode);

            var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
            // A shipping address is used only when the cart needs shipping.
            var shippingAddress = await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart) ? await _customerService.GetCustomerShippingAddressAsync(customer) : null;

            //customer language
            var locale = await GetWorldlineLocaleForCurrentLanguageAsync(0);

            //order
            var worldlineOrder = new WorldlineOrder
            {
                AmountOfMoney = WorldlineAmountOfMoney.Create(amount, currency.CurrencyCode),
                Customer = await GetHostedCustomerAsync(customer, billingAddress, locale),
                References = new WorldlineOrderReferences
                {
                    MerchantReference = BuildMerchantReference(settings, orderGuid),
                    MerchantParameters = BuildCreationMetadata(orderGuid, customer, store, CreateOrderMode.AfterPayment.ToString())
                }
            };

            //shipping address
            var shippingAddressInfo = await ConvertAddressPersonalAsync(shippingAddress);
            if (shippingAddressInfo != null)
                worldlineOrder.Shipping = new WorldlineShipping { Address = shippingAddressInfo };

            //cart
            if (settings.SendOrderLines)
            {
                // Cart lines are built from the shopping cart items and the customer, since no
                // saved order items exist yet.
                var lineItems = await BuildOrderCartAsync(cart, amount, currency, customer);
                BuildShoppingCart(worldlineOrder, lineItems);
            }

            //selection
            if (selection == null)
                selection = new WorldlineMethodSelection();

            //products
            var recurring = await IsRecurringCartAsync(cart);
            var products = await GetAvailableProductsAsync(settings, amount, currency.CurrencyCode, locale, worldlineOrder.Customer?.BillingAddress?.CountryCode, recurring);

            //log
            if (_showDebugInfo)
            {
                await LogMessageAsync($"Create payment: CreateOrderMode.AfterPayment (orderId={orderGuid}, amount={worldlineOrder.AmountOfMoney}, merchantReference={worldlineOrder.References.MerchantReference}, paymentFlow={settings.PaymentFlow}, method={selection.Method ?? "none"}, cardTokenizationAvailable={(selection.HasCardToken ? "yes" : "no")}, recurring={recurring}, checkoutCartItems={worldlineOrder.ShoppingCart?.Items?.Count ?? 0})");
            }

            return await CreateStartAsync(settings, worldlineOrder, returnUrl, locale, selection, recurring, products);
        }

        #endregion

        #region Subsequent payment

        /// <summary>
        /// Charges a later cycle of a recurring order without the customer present. The new order
        /// guid is the idempotence key, so repeating the call for one cycle sends the same key. A
        /// declined payment comes back as the result instead of as an exception.
        /// </summary>
        public virtual async Task<WorldlinePaymentResponse> CreateRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest, Order initialOrder, WorldlinePaymentSettings settings)
        {
            if (processPaymentRequest == null)
                throw new ArgumentNullException(nameof(processPaymentRequest));

            if (initialOrder == null)
                throw new ArgumentNullException(nameof(initialOrder));

            // Settings are loaded for the initial order's store when the caller passes none.
            if (settings == null)
                settings = await LoadSettingsAsync(initialOrder.StoreId);

            var credentials = GetCredentials(settings);
            var customer = await _customerService.GetCustomerByIdAsync(initialOrder.CustomerId);
            // When the order's store is not found, the current store is used instead.
            var store = await _storeService.GetStoreByIdAsync(initialOrder.StoreId) ?? await _storeContext.GetCurrentStoreAsync();

            //find token and first PaymentId
            var token = EmptyToNull(initialOrder.SubscriptionTransactionId);
            var firstPaymentId = EmptyToNull(initialOrder.AuthorizationTransactionId);
            // The card token comes from SubscriptionTransactionId. When that is empty, the first
            // payment's details are fetched and its token is used. If there is neither a token nor
            // a first payment id, an exception is thrown.
            if (token == null && firstPaymentId != null)
            {
                var firstPayment = await _apiClient.GetPaymentDetailsAsync(firstPaymentId, credentials);
                token = EmptyToNull(firstPayment?.Token);
            }

            if (token == null && firstPaymentId == null)
                throw new NopException(await _localizationService.GetResourceAsync("Admin.Payments.WorldlinePayment.Error.CardTokenNotFound"));

            // A request total of zero or less falls back to the initial order's total.
            var orderTotal = processPaymentRequest.OrderTotal > decimal.Zero ? processPaymentRequest.OrderTotal : initialOrder.OrderTotal;
            var (amount, currency) = await GetCurrencyAmountFromOrderAsync(orderTotal, initialOrder, settings.SupportMultiCurrency);
            amount = WorldlineAmountOfMoney.RoundAmount(amount, currency.CurrencyCode);

            var billingAddress = await _addressService.GetAddressByIdAsync(initialOrder.BillingAddressId);

            //subsequent payment references require unique merchant reference
            var cycle = processPaymentRequest.OrderGuid.ToString("N")[..8].ToUpperInvariant();

            // The merchant reference joins the custom order number with the first eight hex
            // characters of the new order guid, upper-cased, and uses attempt 1. For example, a
            // guid starting 1a2b3c4d gives "number/1A2B3C4D", so each cycle has its own reference.
            var worldlineOrder = new WorldlineOrder
            {
                AmountOfMoney = WorldlineAmountOfMoney.Create(amount, currency.CurrencyCode),
                Customer = await GetHostedCustomerAsync(customer, billingAddress, await GetWorldlineLocaleForCurrentLanguageAsync(initialOrder.CustomerLanguageId)),
                References = new WorldlineOrderReferences
                {
                    MerchantReference = BuildMerchantReference(settings, initialOrder.CustomOrderNumber + "/" + cycle, 1),
                    MerchantParameters = BuildCreationMetadata(processPaymentRequest.OrderGuid, customer, store, "unscheduled")
                }
            };

            if (_showDebugInfo)
            {
                await LogMessageAsync($"Create recurring payment (orderId={initialOrder.Id}, orderGuid={processPaymentRequest.OrderGuid}, amount={worldlineOrder.AmountOfMoney}, merchantReference={worldlineOrder.References.MerchantReference}, hasToken={(token != null ? "yes" : "no")}, firstPaymentId={firstPaymentId})");
            }

            var idempotenceKey = processPaymentRequest.OrderGuid.ToString();

            try
            {
                // With a token, a card payment is created that is flagged recurring, uses the
                // subsequent sequence indicator and skips 3-D Secure authentication.
                if (token != null)
                {
                    var request = new WorldlineCreatePaymentRequest
                    {
                        Order = worldlineOrder,
                        Feedbacks = BuildFeedbackConfiguration(settings),
                        CardPaymentMethodSpecificInput = new WorldlineCardPaymentMethodSpecificInput
                        {
                            Token = token,
                            AuthorizationMode = GetAuthorizationMode(settings),
                            IsRecurring = true,
                            Recurring = new WorldlineCardRecurrenceDetails { RecurringPaymentSequenceIndicator = "subsequent" },
                            ThreeDSecure = new WorldlineThreeDSecure { SkipAuthentication = true }
                        }
                    };

                    return (await _apiClient.CreatePaymentAsync(request, credentials, idempotenceKey))?.Payment;
                }

                // Without a token, the charge is an unscheduled subsequent payment on the first
                // payment id. Its order carries only the amount and the references, with no
                // customer.
                var subsequent = new WorldlineSubsequentPaymentRequest
                {
                    Order = new WorldlineOrder
                    {
                        AmountOfMoney = worldlineOrder.AmountOfMoney,
                        References = worldlineOrder.References
                    },
                    SubsequentCardPaymentMethodSpecificInput = new WorldlineSubsequentCardPaymentMethodSpecificInput
                    {
                        AuthorizationMode = GetAuthorizationMode(settings),
                        SubsequentType = "unscheduled"
                    }
                };

                return (await _apiClient.CreateSubsequentPaymentAsync(firstPaymentId, subsequent, credentials, idempotenceKey))?.Payment;
            }
            catch (WorldlineException ex) when (ex.DeclinedPayment != null)
            {
                // Only a WorldlineException that carries a declined payment is caught; any other
                // error propagates.
                return ex.DeclinedPayment;
            }
        }

        #endregion

        #region Queries

        /// <summary>
        /// Returns null for null or blank input. When the trimmed id matches OperationIdRegex, the
        /// captured pid group with "00" appended is returned; otherwise the trimmed input is
        /// returned unchanged.
        /// </summary>
        public virtual string GetPaymentId(string operationId)
        {
            if (string.IsNullOrWhiteSpace(operationId))
                return null;

            var match = OperationIdRegex.Match(operationId.Trim());
            return match.Success ? match.Groups["pid"].Value + "00" : operationId.Trim();
        }

        public virtual async Task<WorldlinePaymentResponse> GetPaymentAsync(string paymentId, int storeId)
        {
            // Both lookups load the given store's settings only to get the API credentials for the
            // call.
            var settings = await LoadSettingsAsync(storeId);
            return await _apiClient.GetPaymentDetailsAsync(paymentId, GetCredentials(settings));
        }

        public virtual async Task<WorldlineGetHostedCheckoutResponse> GetHostedCheckoutAsync(string hostedCheckoutId, int storeId)
        {
            var settings = await LoadSettingsAsync(storeId);
            return await _apiClient.GetHostedCheckoutAsync(hostedCheckoutId, GetCredentials(settings));
        }

        #endregion
    }
}
