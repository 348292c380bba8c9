/*
 * Works out how to retry a Worldline order after the gateway rejects it, resolves the ISO codes of
 * an address, and converts an amount from the primary store currency into the currency sent to the
 * gateway. On a known error, CorrectOrderOnKnownErrorAsync removes or reduces one part of the
 * order in place and returns true, so the caller can resend the same object. Most branches fire
 * only while the part they remove is still present, so each part is dropped at most once and the
 * next error moves on to the next check. Amount conversion starts from the primary currency and
 * switches to a customer currency only when multi-currency is enabled and the code is known.
 */
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.WorldlinePayment.Controllers;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain.Domains;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Discounts;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework.Mvc.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Nop.Core.Domain.Catalog;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Services
{
    /// <summary>
    /// Represents plugin manager
    /// </summary>
    public partial class WorldlinePaymentManager : IWorldlinePaymentManager
    {
        /// <summary>
        /// Attempts to correct the Ogone order for a known limitation and returns whether a retry should occur.
        /// </summary>
        /// <param name="order">Ogone order</param>
        /// <param name="exc">Ogone exception</param>
        /// <returns>True if a retry should occur; otherwise, false.</returns>
        public async Task<bool> CorrectOrderOnKnownErrorAsync(WorldlineOrder order, WorldlineException exc)
        {
            // Credential and configuration errors are answered by dropping the cart and discount
            // detail. The branch needs at least one of them to be non-null, so a second identical
            // error skips this branch and falls through to the later checks.
            if ((exc.Concerns(Errors.AccountCredentialsNotFound) ||
                 exc.Concerns(Errors.IntegrationIsNotConfiguredCorrectly) ||
                 exc.Concerns(Errors.ThereIsABasicCredentialErrorPleaseVerifyTheMerchantConfigurationInGUI)) &&
                (order.ShoppingCart != null || order.Discount != null))
            {
                await _logger.WarningAsync($"{exc.Message}, retry without shopping cart and discount.");
                order.ShoppingCart = null;
                order.Discount = null;

                // The shipping cost fields are cleared along with the cart. The shipping block is
                // kept only while it still has an address, so an empty block is not resent.
                if (order.Shipping != null)
                {
                    order.Shipping.ShippingCost = null;
                    order.Shipping.ShippingCostTax = null;
                    if (order.Shipping.Address == null)
                        order.Shipping = null;
                }

                return true;
            }

            // With a cart and a shipping cost, shipping is rebuilt to hold only that cost, and its
            // address and other details are lost. Otherwise shipping is removed completely.
            if (exc.Concerns(Errors.IncompleteOrderData) && order.Shipping != null)
            {
                await _logger.WarningAsync($"{exc.Message}, retry with reduced shopping cart and shipping details.");
                if (order.ShoppingCart != null && order.Shipping.ShippingCost != null)
                    order.Shipping = new WorldlineShipping
                    {
                        ShippingCost = order.Shipping.ShippingCost
                    };
                else
                    order.Shipping = null;
                return true;
            }

            // Every remaining correction edits the customer block, so without a customer no retry
            // is possible.
            if (order.Customer == null)
                return false;

            // Requires at least one device field to be set, so once all three are cleared a
            // repeated validation error returns false.
            if (exc.Concerns(Errors.GenericThereWasAValidationErrorCheckApiTraceOrServerLogForDetails) &&
                order.Customer.Device is WorldlineCustomerDevice device &&
                (device.BrowserData != null || device.Locale != null || device.TimezoneOffsetUtcMinutes != null))
            {
                await _logger.WarningAsync($"{exc.Message}, retry without customer device.");
                device.BrowserData = null;
                device.Locale = null;
                device.TimezoneOffsetUtcMinutes = null;
                return true;
            }

            // The whole billing address is removed, not just the city.
            if (exc.Concerns(Errors.MissingValueForCity) && order.Customer.BillingAddress != null)
            {
                await _logger.WarningAsync($"{exc.Message}, retry without customer billing address.");
                order.Customer.BillingAddress = null;
                return true;
            }

            // A missing title is answered by removing the whole contact details block, which also
            // holds the email and phone.
            if (exc.Concerns(Errors.MissingValueForTitle) && order.Customer.ContactDetails != null)
            {
                order.Customer.ContactDetails = null;
                return true;
            }

            if (exc.Concerns(Errors.MissingValueForFirstname) && order.Customer.PersonalInformation != null)
            {
                order.Customer.PersonalInformation = null;
                return true;
            }

            if (exc.Concerns(Errors.MissingValueForLanguagecode) && order.Customer.Locale != null)
            {
                order.Customer.Locale = null;
                return true;
            }

            if (exc.Concerns(Errors.NotUniqueMerchantcustomerid) && order.Customer.MerchantCustomerId != null)
            {
                order.Customer.MerchantCustomerId = null;
                return true;
            }

            // Either the error is unrecognised or the part it concerns is already gone, so the
            // caller should not retry.
            return false;
        }

        /// <summary>
        /// Gets ISO codes of an address
        /// </summary>
        /// <param name="address">Address</param>
        /// <returns>The promise returns country and state ISO code</returns>
        protected async Task<(string CountryCode, string StateCode)> GetAddressIsoCodeAsync(Address address)
        {
            // Each lookup runs only when its id is set. An unset id or an unknown entity gives
            // null, and null flows through to the result.
            var country = address.CountryId.HasValue ? await _countryService.GetCountryByIdAsync(address.CountryId.Value) : null;
            var state = address.StateProvinceId.HasValue ? await _stateProvinceService.GetStateProvinceByIdAsync(address.StateProvinceId.Value) : null;
            // The country code goes through LimitBasicCharacterSet with a limit of 2 and is then
            // upper-cased. The state value is the state's Name, limited to 35, not an
            // abbreviation.
            return (LimitBasicCharacterSet(country?.TwoLetterIsoCode, 2)?.ToUpperInvariant(), LimitBasicCharacterSet(state?.Name, 35));
        }

        /// <summary>
        /// Gets and converts currency and amount
        /// </summary>
        /// <param name="amount">Amount</param>
        /// <param name="currencyCode">Currency code of needed amount, if null – primary store currency</param>
        /// <param name="supportMultiCurrency">Whether to duplicate the request so that the gateway maintains multi-currency settings</param>
        /// <returns>The promise returns amount in needed currency and currency</returns>
        public async Task<(decimal amount, Currency currency)> GetCurrencyAmountAsync(decimal amount, string currencyCode, bool supportMultiCurrency)
        {
            // Collects a trace of each step, which is written only when _showDebugInfo is set.
            var debugBuilder = new StringBuilder();
            debugBuilder.AppendLine($"original amount: {amount}, currencyCode: {currencyCode}, supportMultiCurrency: {supportMultiCurrency}");

            // The primary currency is the default. A customer currency replaces it only when
            // multi-currency is on and the code resolves, so an unknown code silently falls back
            // to the primary currency.
            var currency = await _currencyService.GetCurrencyByIdAsync(_storeContext.PrimaryStoreCurrencyId);
            debugBuilder.AppendLine($"primary store currency: {currency.CurrencyCode}");
            if (supportMultiCurrency && !string.IsNullOrWhiteSpace(currencyCode))
            {
                var userCurrency = await _currencyService.GetCurrencyByCodeAsync(currencyCode);
                if (userCurrency != null)
                {
                    currency = userCurrency;
                    debugBuilder.AppendLine($"use currency by code: {currency.CurrencyCode}");
                }
            }
            // The input amount must already be in the primary store currency. It is converted into
            // whichever currency was chosen above.
            amount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(amount, currency);
            debugBuilder.AppendLine($"converted amount: {amount}");
            // Rounding follows the store's cart setting. Without it, the converted amount is
            // returned with full decimal precision.
            if (_shoppingCartSettings.RoundPricesDuringCalculation)
            {
                amount = await _priceCalculationService.RoundPriceAsync(amount, currency);
                debugBuilder.AppendLine($"rounded amount: {amount}");
            }

            if (_showDebugInfo)
                await LogMessageAsync(debugBuilder.ToString());
            return (amount, currency);
        }
    }
}
