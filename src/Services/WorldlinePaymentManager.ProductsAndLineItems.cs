/*
 * Gathers the payment products of a Worldline account and turns order amounts into line items for
 * a hosted payment request. Product lists come from "CC|CUR" markets made from the store
 * currencies plus the sample markets, and they are merged and cached per credential set and
 * locale. A separate per-currency check reports store currencies for which no enabled method
 * exists. The line-item helpers work in minor units on a shared LineItemTotals. Single lines are
 * added with AddItem, leftover tax with AddTaxItem, and any remaining gap with ReconcileTotal.
 * BuildShoppingCart then copies the lines, surcharge and deduction into the order.
 * GetPaymentProductFilters limits the hosted page to the selected, card or enabled products.
 */
using MelveVo.Plugin.Payments.WorldlinePayment.Domain;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Services.Orders;
using MelveVo.Plugin.Payments.WorldlinePayment.Services.Api;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Services;

public partial class WorldlinePaymentManager : IWorldlinePaymentManager
{
    /// <summary>The payment methods enabled on the Worldline account of the configured environment.</summary>
    public virtual async Task<IList<WorldlinePaymentProduct>> GetAllProductsAsync(WorldlinePaymentSettings settings)
    {
        settings ??= _worldlinePaymentSettings;
        var credentials = GetCredentials(settings);
        // Returns an empty list without contacting the API when credentials are incomplete.
        if (!credentials.IsComplete)
            return [];

        var markets = await GetConfiguredMarketsAsync(settings);

        var locale = await GetWorldlineLocaleForCurrentLanguageAsync(0);
        // The joined market list is hashed into the key, so enabling another store currency
        // changes the markets and bypasses the old cached list.
        var cacheKey = GetCacheKey(
            WorldlineDefaults.AllMethodsCacheKey, credentials.CacheKeyPart, locale ?? "", string.Join(",", markets).GetHashCode());

        return await _staticCacheManager.GetAsync(cacheKey, async () =>
        {
            // Unauthorized or unavailable errors from the aggregation escape the factory and reach
            // the caller. Other market failures are thrown only if no market answered.
            var response = await GetAggregatedProductsAsync(markets, locale, credentials);
            return (IList<WorldlinePaymentProduct>)response.Where(p => p.Id.HasValue).ToList();
        });
    }

    /// <summary>The "CC|CUR" markets of the store currencies and of the sample markets.</summary>
    private async Task<IList<string>> GetConfiguredMarketsAsync(WorldlinePaymentSettings settings)
    {
        var markets = new List<string>();
        var currencies = new List<string>();
        var primary = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        if (!string.IsNullOrWhiteSpace(primary?.CurrencyCode))
            currencies.Add(primary.CurrencyCode.ToUpperInvariant());
        if (settings.SupportMultiCurrency)
            currencies.AddRange((await _currencyService.GetAllCurrenciesAsync()).Select(c => (c.CurrencyCode ?? "").ToUpperInvariant()));
        // Only three-letter codes other than "ISO" become markets. The first two letters are used
        // as the country, so "EUR" gives "EU|EUR".
        foreach (var currency in currencies.Where(c => c.Length == 3 && c != "ISO").Distinct())
            markets.Add($"{currency[..2]}|{currency}");
        markets.AddRange(WorldlineDefaults.SampleMarkets);
        // Removes duplicates both among the store currencies and between the store markets and the
        // sample markets.
        markets = markets.Distinct().ToList();
        return markets;
    }

    /// <summary>The country of a currency: taken from the sample markets, otherwise the first two letters of the code.</summary>
    private static string GetCountryFromCurrency(string currencyCode)
    {
        var sample = WorldlineDefaults.SampleMarkets
            .FirstOrDefault(m => m.EndsWith('|' + currencyCode, StringComparison.OrdinalIgnoreCase));

        // A sample market ending in "|USD" supplies its own country. Without one, "USD" falls back
        // to "US".
        return sample is null ? currencyCode[..2] : sample.Split('|')[0];
    }

    /// <summary>
    /// The store currencies for which none of the enabled Worldline methods is available.
    /// </summary>
    public virtual async Task<IList<string>> GetCurrenciesWithoutProductsAsync(WorldlinePaymentSettings settings)
    {
        settings ??= _worldlinePaymentSettings;
        var result = new List<string>();
        var credentials = GetCredentials(settings);
        if (credentials.IsComplete)
        {
            var currencies = new List<string>();
            var primary = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
            // An empty primary code is added here but removed by the length filter below.
            currencies.Add((primary?.CurrencyCode ?? "").Trim().ToUpperInvariant());
            if (settings.SupportMultiCurrency)
                currencies.AddRange((await _currencyService.GetAllCurrenciesAsync()).Select(c => (c.CurrencyCode ?? "").Trim().ToUpperInvariant()));

            foreach (var currency in currencies.Where(c => c.Length == 3).Distinct())
            {
                var country = GetCountryFromCurrency(currency);
                var cacheKey = GetCacheKey(
                    WorldlineDefaults.CurrencyMethodsCacheKey, credentials.CacheKeyPart, currency, country);

                try
                {
                    // Only product IDs are cached per currency, so changing which methods are
                    // enabled takes effect without a new API call.
                    var productIds = await _staticCacheManager.GetAsync(cacheKey, async () =>
                    {
                        var response = await _apiClient.GetPaymentProductsAsync(country, currency, null, null, null, credentials);
                        return response.Where(p => p.Id != null).Select(p => p.Id.Value).ToList();
                    });
                    // A currency is reported when the API returned no products or none of them is
                    // enabled. A currency whose check failed is not reported; it is only logged.
                    if (!productIds.Any(id => IsMethodEnabled(settings, id)))
                        result.Add(currency);
                }
                catch (Exception exc)
                {
                    // This is just informative: it must not break the page
                    await _logger.WarningAsync($"Worldline: could not get the methods for {currency}: {exc.Message}", exc);
                }
            }
        }

        return result;
    }

    /// <summary>Reads the method selection the buyer made, saved in the custom values of the order.</summary>
    public virtual WorldlineMethodSelection GetSelectionFromOrder(Order order)
    {
        var selection = new WorldlineMethodSelection();
        if (order == null || string.IsNullOrWhiteSpace(order.CustomValuesXml))
            return selection;
        try
        {
            var customValues = new CustomValues();
            customValues.FillByXml(order.CustomValuesXml, false);
            // The method name is matched case-insensitively. Any XML parse failure gives an empty
            // selection instead of throwing.
            selection.Method = customValues.FirstOrDefault(v => string.Equals(v.Name, WorldlineDefaults.MethodCustomValue, StringComparison.OrdinalIgnoreCase))?.Value;
        }
        catch
        {
            return new WorldlineMethodSelection();
        }

        return selection;
    }

    /// <summary>Creates the Hosted Tokenization session shown while adding a card.</summary>
    public virtual async Task<WorldlineCreateHostedTokenizationResponse> CreateHostedTokenizationAsync(
        WorldlinePaymentSettings settings, string locale, IList<int> cardProductIds)
    {
        settings ??= _worldlinePaymentSettings;
        var credentials = GetCredentials(settings);
        var request = new WorldlineCreateHostedTokenizationRequest
        {
            Locale = locale,
            Variant = EmptyToNull(settings.Variant),
            AskConsumerConsent = false
        };
        // The card filter is set only when card IDs are given; duplicate IDs are removed.
        if (cardProductIds != null && cardProductIds.Any())
            request.PaymentProductFilters = new WorldlinePaymentProductFilters
            {
                RestrictTo = new WorldlinePaymentProductFilter { Products = cardProductIds.Distinct().ToList() }
            };

        // Worldline rejects the whole request for an unsupported field: retry without it.
        var attempt = 0;
        // Each validation error removes one field it concerns: variant, then locale, then filters.
        // A field that is already null cannot be removed again, so the error is rethrown. Retries
        // stop once attempt reaches 3.
        while (true)
        {
            try
            {
                return await _apiClient.CreateHostedTokenizationAsync(request, credentials);
            }
            catch (WorldlineException exc) when (attempt < 3 && exc.IsValidation)
            {
                if (exc.Concerns("variant") && request.Variant != null)
                {
                    await _logger.WarningAsync($"Worldline: variant '{request.Variant}' rejected, retrying with the default ({exc.Message}).");
                    request.Variant = null;
                }
                else if (exc.Concerns("locale") && request.Locale != null)
                    request.Locale = null;
                else if (exc.Concerns("paymentProductFilters") && request.PaymentProductFilters != null)
                    request.PaymentProductFilters = null;
                else
                    throw;
            }
            attempt++;
        }
    }

    private static decimal GetRateFromOrder(Order order, Currency currency, bool supportMultiCurrency)
    {
        // Returns 1 unless multi-currency is on, the order has a positive rate, and the order's
        // customer currency matches the target currency.
        if (!supportMultiCurrency || order.CurrencyRate <= 0)
            return 1M;
        if (!string.Equals(order.CustomerCurrencyCode, currency.CurrencyCode, StringComparison.OrdinalIgnoreCase))
            return 1M;

        return order.CurrencyRate;
    }

    /// <summary>Adds one line of a cart; a negative amount is counted as a discount.</summary>
    /// <param name="forceItems">Adds the line even with a zero amount.</param>
    private static void AddItem(LineItemTotals cart, string name, int quantity, decimal amount, string currencyCode, string productCode = null, bool forceItems = false)
    {
        var minorUnits = WorldlineAmountOfMoney.ToMinorUnits(amount, currencyCode);
        // A negative amount becomes a deduction, so a discount never appears as a line item.
        if (minorUnits < 0)
        {
            cart.Deduction += -minorUnits;
            return;
        }
        // Zero-amount lines are skipped unless forceItems is set. A quantity below 1 is treated as
        // 1 so that the division below is safe.
        if (minorUnits == 0 && !forceItems)
            return;

        if (quantity < 1)
            quantity = 1;
        name = string.IsNullOrWhiteSpace(name) ? "Product" : name.Trim();
        var price = minorUnits / quantity;
        // For example, if the amount is 1000 minor units for 3 items, the unit price is 333, and
        // 333 × 3 = 999. The line therefore becomes "3 x name" with quantity 1 and price 1000, so
        // the line total stays exact.
        if (price * quantity != minorUnits)
        {
            // Not evenly divisible: keep the total on one line
            name = $"{quantity} x {name}";
            price = minorUnits;
            quantity = 1;
        }

        cart.Items.Add(new WorldlineLineItem
        {
            AmountOfMoney = new WorldlineAmountOfMoney { Amount = minorUnits, CurrencyCode = currencyCode.ToUpperInvariant() },
            InvoiceData = new WorldlineLineItemInvoiceData { Description = LimitBasicCharacterSet(name, 116) },
            OrderLineDetails = new WorldlineOrderLineDetails
            {
                ProductCode = !string.IsNullOrWhiteSpace(productCode) && productCode.Trim().Length <= 12
                    ? productCode.Trim() : null,
                ProductName = LimitBasicCharacterSet(name, 120),
                ProductPrice = price,
                Quantity = quantity
            }
        });
    }

    /// <summary>Adds the taxes not yet covered by the lines; a negative remainder is counted as a discount.</summary>
    private static void AddTaxItem(LineItemTotals cart, decimal taxAmount, string currencyCode)
    {
        // Only tax that the lines do not already carry is added. If cart.TaxAmount exceeds the
        // order tax, the excess becomes a deduction.
        var minorUnits = WorldlineAmountOfMoney.ToMinorUnits(taxAmount, currencyCode) - cart.TaxAmount;
        if (minorUnits > 0)
            AddItem(cart, "Taxes", 1, WorldlineAmountOfMoney.FromMinorUnits(minorUnits, currencyCode), currencyCode);
        else if (minorUnits < 0)
            cart.Deduction += -minorUnits;
    }

    /// <summary>Makes the lines add up to the payment amount: a missing remainder becomes a line, an excess a discount.</summary>
    private static void ReconcileTotal(LineItemTotals cart, decimal amount, string currencyCode)
    {
        // For example, an amount of 1000 minor units against lines totalling 990 adds a 10-unit
        // "Adjustment" line. Lines totalling 1010 add 10 to the deduction instead.
        var minorUnits = WorldlineAmountOfMoney.ToMinorUnits(amount, currencyCode) - cart.Total;
        if (minorUnits > 0)
            AddItem(cart, "Adjustment", 1, WorldlineAmountOfMoney.FromMinorUnits(minorUnits, currencyCode), currencyCode);
        else if (minorUnits < 0)
            cart.Deduction += -minorUnits;
    }

    /// <summary>Converts an amount of the primary store currency with the rate of the order.</summary>
    private static decimal ConvertAmount(decimal amount, ref CurrencyConversion conversion)
    {
        return amount * conversion.rate;
    }

    private static void BuildShoppingCart(WorldlineOrder worldlineOrder, LineItemTotals cart)
    {
        // Without any items, the order gets no cart, shipping cost or discount at all.
        if (cart == null || !cart.Items.Any())
            return;

        worldlineOrder.ShoppingCart = new WorldlineShoppingCart { Items = cart.Items };
        if (cart.Surcharge > 0)
            (worldlineOrder.Shipping ??= new WorldlineShipping()).ShippingCost = cart.Surcharge;
        if (cart.Deduction > 0)
            worldlineOrder.Discount = new WorldlineDiscount { Amount = cart.Deduction };
    }

    /// <summary>
    /// Chooses the payment products offered on the hosted checkout page.
    /// With the Redirect flow the buyer already picked the method on this store, so only that one is shown.
    /// </summary>
    private WorldlinePaymentProductFilters GetPaymentProductFilters(WorldlinePaymentSettings settings, WorldlineMethodSelection selection,
        IList<WorldlinePaymentProduct> availableProducts)
    {
        var enabledIds = GetEnabledProductIds(settings);

        // The method selected in the store is honoured only for the DirectCheckout flow and only
        // when the selection holds a method.
        var redirect = settings.PaymentFlow == PaymentFlow.DirectCheckout
                       && selection != null && selection.HasMethod;
        if (redirect)
        {
            // A concrete product ID restricts the page to exactly that product.
            if (selection.ProductId.HasValue)
                return new WorldlinePaymentProductFilters
                {
                    RestrictTo = new WorldlinePaymentProductFilter { Products = [selection.ProductId.Value] }
                };
        }

        if (redirect && selection.IsCards)
        {
            // A card selection is limited to the available card products, provided some methods
            // are enabled and cards are among them. Otherwise the whole cards group is allowed.
            var cardProducts = (availableProducts ?? []).Where(p => p.IsCard == true).Select(p => p.Id.Value).ToList();
            return new WorldlinePaymentProductFilters
            {
                RestrictTo = enabledIds.Any() && cardProducts.Any()
                    ? new WorldlinePaymentProductFilter { Products = cardProducts }
                    : new WorldlinePaymentProductFilter { Groups = [WorldlineDefaults.CardsProductGroup] }
            };
        }

        // With no enabled IDs this returns null, so no product filter is sent.
        return enabledIds.Any() ? new WorldlinePaymentProductFilters { RestrictTo = new WorldlinePaymentProductFilter { Products = enabledIds.ToList() } } : null;
    }
}
