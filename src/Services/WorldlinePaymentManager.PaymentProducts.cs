using MelveVo.Plugin.Payments.WorldlinePayment.Domain;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;
using MelveVo.Plugin.Payments.WorldlinePayment.Models;
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Services.Directory;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Services;

/// <summary>
/// Represents manager for Worldline payment plugin
/// </summary>
public partial class WorldlinePaymentManager : IWorldlinePaymentManager
{
    #region Methods

    /// <summary>
    /// Validate currency and country supporting
    /// </summary>
    /// <param name="currencyCode">Currency code</param>
    /// <param name="countryCode">Country code</param>
    /// <returns>True if supports, otherwise False</returns>
    public async Task<bool> ValidatePaymentSupportedAsync(string? currencyCode, string? countryCode)
    {
        if (!SupportedWorldlinePaymentProductCurrencies.Currencies.Contains(currencyCode) ||
            !SupportedWorldlinePaymentProductCountries.Countries.Contains(countryCode))
        {
            var unsupported = !SupportedWorldlinePaymentProductCurrencies.Currencies.Contains(currencyCode) ||
                !SupportedWorldlinePaymentProductCountries.Countries.Contains(countryCode);
            var message = unsupported
                ? $"Worldline payment methods weren't shown because currency '{currencyCode}' or country '{countryCode}' is not supported by Worldline."
                : $"Worldline payment methods weren't shown because currency '{currencyCode}' or country '{countryCode}' is supported by Worldline.";

            await _logger.WarningAsync(message);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Get payment products for enabled methods
    /// </summary>
    /// <param name="settings">Worldline payment setting</param>
    /// <param name="billingCountry">Billing country</param>
    /// <param name="currencyCode">Currency code</param>
    /// <param name="locale">Locale</param>
    /// <param name="recurring">Flag whether currently the recurring flag should be taken into account</param>
    /// <param name="credentials">Optional per-store API credentials</param>
    /// <returns>List of payment products</returns>
    public async Task<IList<WorldlinePaymentProduct>> GetPaymentsProductsAsync(WorldlinePaymentSettings settings, string billingCountry,
        string currencyCode, string locale, bool recurring, WorldlineCredentials? credentials = null)
    {
        //get minor units
        var primaryCurrency = await _currencyService.GetPrimaryStoreCurrencyAsync();
        var minorUnits = (long)(primaryCurrency.RoundingType switch
        {
            RoundingType.Rounding001 => 1000,
            RoundingType.Rounding005Up
            or RoundingType.Rounding005Down
            or RoundingType.Rounding01 => 100,
            _ => 10
        });

        //get all products from Worldline
        var paymentProductsDto = await _apiClient.GetPaymentProductsAsync(
            billingCountry, currencyCode, locale, minorUnits, recurring ? true : null, credentials);

        IList<WorldlinePaymentProduct> preFilter(IList<WorldlinePaymentProduct> rawProducts)
        {
            return rawProducts.Where(product =>
                product != null &&
                product.Id.HasValue && IsMethodEnabled(settings, product.Id.Value) &&
                product.Label != null &&
                (!recurring || product.AllowsRecurring != false)).ToList();
        }

        var filteredPaymentProducts = preFilter(paymentProductsDto);
        switch (filteredPaymentProducts.Count)
        {
            case <= 0:
                break;
            default:
                return filteredPaymentProducts;
        }

        if (credentials is null && await GetConfiguredMarketsAsync(settings) is { Count: > 1 } markets)
        {
            var aggregated = await GetAggregatedProductsAsync(markets, locale, credentials);
            var aggregatedFiltered = preFilter(aggregated);
            switch (aggregatedFiltered.Count)
            {
                case <= 0:
                    break;
                default:
                    return aggregatedFiltered;
            }
        }

        if (paymentProductsDto.Any())
        {
            var message = recurring
                ? "The request didn't find any payment method that suits the criteria for recurring."
                : $"Worldline payment methods weren't shown because currency '{currencyCode}' or country '{billingCountry}' is not supported by Worldline.";

            await _logger.WarningAsync(message);
        }

        return filteredPaymentProducts;
    }

    /// <summary>
    /// Gets and merges products from every configured market.
    /// </summary>
    /// <param name="markets">Configured market route prefixes</param>
    /// <param name="locale">Locale</param>
    /// <param name="credentials">Per-store API credentials</param>
    private async Task<IList<WorldlinePaymentProduct>> GetAggregatedProductsAsync(IList<string> markets, string locale,
        WorldlineCredentials? credentials)
    {
        var productsById = new Dictionary<int, WorldlinePaymentProduct>();
        var retrieved = false;
        WorldlineException? firstFailure = null;
        foreach (var parts in markets.Select(m => m.Split('|')))
        {
            try
            {
                var marketProducts = await _apiClient.GetPaymentProductsAsync(parts[0], parts[1], locale, null, null, credentials);
                foreach (var product in marketProducts.Where(product => product?.Id != null))
                    productsById.TryAdd(product!.Id!.Value, product);

                //the market responded successfully, even if every product is filtered out later
                retrieved = true;
            }
            catch (WorldlineException ex)
            {
                if (ex.IsUnauthorized || ex.Status == WorldlineTransportStatus.Unavailable) //stored/typed credentials rejected, or the API is unreachable
                    throw;

                firstFailure ??= ex; //keep the first failure
            }
        }

        if (!retrieved && firstFailure is not null)
            throw firstFailure;

        return productsById.Values.OrderBy(product => !product.IsCard).ThenBy(product => product.DisplayOrder).ThenBy(product => product.Id).ToList(); //keep all card brands together
    }

    #endregion
}
