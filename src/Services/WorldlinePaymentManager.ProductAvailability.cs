/*
 * Works out which Worldline payment products can be offered for a shopping cart, and builds the
 * address object sent with a payment. The cart method turns the cart total into an amount and
 * currency, reads the billing country, locale and recurring flag, and passes them to the private
 * availability lookup. That lookup queries the API through the static cache, then filters and
 * sorts the products and writes debug or empty-result log entries. Answered separates "the API
 * replied" from "the API could not be asked or failed".
 */
using System.ComponentModel.DataAnnotations;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Stores;
using Nop.Web.Framework.Infrastructure;
using System.Linq;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Services;

public partial class WorldlinePaymentManager : IWorldlinePaymentManager
{
    #region Methods

    private async Task<WorldlineProductAvailability> GetProductAvailabilityAsync(
        WorldlinePaymentSettings settings = null,
        decimal amount = 0m,
        string currencyCode = null,
        string locale = null,
        string billingCountry = null,
        bool recurring = false)
    {
        // A null argument falls back to the injected plugin settings.
        settings ??= _worldlinePaymentSettings;

        var result = new WorldlineProductAvailability
        {
            CurrencyCode = currencyCode?.Trim().ToUpperInvariant(),
            CountryCode = billingCountry?.Trim().ToUpperInvariant()
        };

        var credentials = GetCredentials(settings);
        // Without complete credentials, a country and a currency, no request is made and the
        // result is returned with Answered unset.
        if (!credentials.IsComplete || string.IsNullOrWhiteSpace(billingCountry) || string.IsNullOrWhiteSpace(currencyCode))
            return result;

        var minorUnits = WorldlineAmountOfMoney.ToMinorUnits(amount, currencyCode);

        // Every input of the request is part of the key, so a different amount, locale, country,
        // recurring flag or credential set gets its own cached list.
        var cacheKey = GetCacheKey(WorldlineDefaults.MethodsCacheKey,
            credentials.CacheKeyPart,
            minorUnits,
            result.CurrencyCode,
            locale ?? string.Empty,
            result.CountryCode,
            recurring);

        IList<WorldlinePaymentProduct>? products;
        try
        {
            products = await _staticCacheManager.GetAsync(cacheKey, async () =>
            {
                try
                {
                    return await _apiClient.GetPaymentProductsAsync(result.CountryCode, result.CurrencyCode, locale, minorUnits, recurring, credentials);
                }
                catch (Exception exception)
                {
                    // The failure is logged with the localized initialization message and
                    // rethrown, so the outer handler returns the unanswered result.
                    await _logger.ErrorAsync(
                        string.Format(await _localizationService.GetResourceAsync("MelveVo.Plugins.Payments.WorldlinePayment.Error.Initialization"), exception.Message),
                        exception);
                    throw;
                }
            });
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync(
                string.Concat("WorldlinePayment: payment products could not be loaded: ", exception.Message),
                exception,
                null);
            return result;
        }

        // A null reply counts as an empty list, and the API is still treated as having answered.
        if (products == null)
            products = new List<WorldlinePaymentProduct>();

        result.Answered = true;

        // Products whose method type is Redirect are always dropped; mobile products stay only
        // when AcceptMobile is set.
        result.Products = products
            .Where(product => product.PaymentMethod != WorldlinePaymentMethodType.Redirect)
            .Where(product => settings.AcceptMobile || !product.IsMobile)
            .OrderBy(product => product.DisplayOrder)
            .ToList();

        if (_showDebugInfo)
        {
            await LogMessageAsync($"WorldlinePayment: product check for {minorUnits} {currencyCode} in {locale}/{billingCountry} recurring={recurring}: {string.Join(", ", result.Products.Select(p => p.Id))}");
        }

        // The last argument tells the log whether the API returned products before filtering. This
        // separates "everything was filtered out" from "Worldline offered nothing".
        if (result.NothingToPayWith)
            await LogEmptyCurrencyCountryPaymentMethodsAsync(result.CurrencyCode, result.CountryCode, credentials, products.Any());

        return result;
    }

    /// <summary>
    /// Gets product availability for a shopping cart
    /// </summary>
    /// <param name="settings">Plugin settings</param>
    /// <param name="cart">Shopping cart; when null or empty nothing is queried</param>
    /// <param name="customer">Customer billed for the cart</param>
    /// <returns>Product availability for the cart context</returns>
    public async Task<WorldlineProductAvailability> GetProductAvailabilityForCartAsync(WorldlinePaymentSettings settings, IList<ShoppingCartItem>? cart, Customer customer)
    {
        settings ??= _worldlinePaymentSettings;

        // A null or empty cart and a cart without a computable total both give an empty,
        // unanswered availability object.
        if (cart == null || !cart.Any())
            return new WorldlineProductAvailability();

        var cartTotal = (await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, null, true)).shoppingCartTotal;
        if (!cartTotal.HasValue)
            return new WorldlineProductAvailability();

        var workingCurrency = await _workContext.GetWorkingCurrencyAsync();
        (var amount, var currency) = await GetCurrencyAmountAsync(cartTotal.Value, workingCurrency.CurrencyCode, settings.SupportMultiCurrency);
        // The amount is rounded for the target currency before it reaches the lookup, where it is
        // turned into minor units for the cache key and the request.
        amount = WorldlineAmountOfMoney.RoundAmount(amount, currency.CurrencyCode);

        var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
        // A missing billing address or country leaves billingCountry null, which makes the lookup
        // return early without calling the API.
        var billingCountry = billingAddress?.CountryId != null
            ? (await _countryService.GetCountryByIdAsync(billingAddress.CountryId.Value))?.TwoLetterIsoCode?.ToUpperInvariant()
            : null;

        var locale = await GetWorldlineLocaleForCurrentLanguageAsync(0);
        var recurring = await IsRecurringCartAsync(cart);
        return await GetProductAvailabilityAsync(settings, amount, currency!.CurrencyCode, locale, billingCountry, recurring);
    }

    /// <summary>
    /// Writes a debug log entry when debug logging is enabled
    /// </summary>
    /// <param name="message">Message text</param>
    private async Task LogMessageAsync(string message)
    {
        // Needs both the debug setting and an available logger; otherwise the message is dropped.
        if (_showDebugInfo && _zendatraLogger != null)
            await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Builds an address object from the order's billing address
    /// </summary>
    /// <param name="address">Nop billing address; null yields null</param>
    public async Task<WorldlineAddress?> GetWorldlineAddressAsync(Address? address)
    {
        if (address == null)
            return null;

        (string? countryCode, string? stateName) = await GetAddressIsoCodeAsync(address);
        // Without an ISO country code no address is built at all, because a partial address is not
        // sent.
        if (countryCode == null)
            return null;

        // Each text field is trimmed to a maximum length: street 50, city 40, state 35, zip 10.
        return new WorldlineAddress
        {
            Street = LimitBasicCharacterSet(EmptyToNull(address.Address1), 50),
            AdditionalInfo = LimitBasicCharacterSet(EmptyToNull(address.Address2), 50),
            Zip = LimitBasicCharacterSet(EmptyToNull(address.ZipPostalCode), 10),
            City = LimitBasicCharacterSet(EmptyToNull(address.City), 40),
            State = LimitBasicCharacterSet(stateName, 35),
            CountryCode = countryCode
        };
    }

    #endregion
}
