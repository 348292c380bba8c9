/*
 * Converts a placed order's amount into the currency sent to the gateway, maps a language to a
 * Worldline locale, and resolves a stored payment reference into a payment response. A reference
 * holds either a payment id, which is fetched directly, or a hosted checkout id. For a hosted
 * checkout, the checkout status tells whether the consumer cancelled, and the payment embedded in
 * the checkout stands in when the full payment cannot be fetched.
 */
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;
using MelveVo.Plugin.Payments.WorldlinePayment.Helpers;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Services;

public partial class WorldlinePaymentManager : IWorldlinePaymentManager
{
    /// <summary>
    /// Uses the rate stored on the order rather than a fresh conversion. For example, 100 in the
    /// primary currency with an order CurrencyRate of 1.2 becomes 120 in the customer's currency.
    /// If the customer currency code is unknown, or multi-currency is off, the amount and the
    /// primary currency are returned unchanged apart from rounding.
    /// </summary>
    public async Task<(decimal amount, Currency currency)> GetCurrencyAmountFromOrderAsync(decimal amount, Order order, bool supportMultiCurrency)
    {
        var debugBuilder = new StringBuilder();
        debugBuilder.AppendLine($"Amount: {amount}, CurrencyCode: {order.CustomerCurrencyCode}, CurrencyRate: {order.CurrencyRate}, SupportMultiCurrency: {supportMultiCurrency}");
        
        var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        debugBuilder.AppendLine($"Converted to primary store currency: {currency.CurrencyCode}");
        

        if (supportMultiCurrency)
        {
            if (await _currencyService.GetCurrencyByCodeAsync(order.CustomerCurrencyCode) is { } customerCurrency)
            {
                currency = customerCurrency;
                debugBuilder.AppendLine($"Detected multi-currency support, updated currency to: {currency.CurrencyCode}");
                amount *= order.CurrencyRate;
                debugBuilder.AppendLine($"Hotfix: converted amount using order.CurrencyRate: {amount}");
            }
        }

        if (_shoppingCartSettings.RoundPricesDuringCalculation)
        {
            amount = await _priceCalculationService.RoundPriceAsync(amount, currency);
            debugBuilder.AppendLine($"Rounded amount: {amount}");
        }
        
        if (_showDebugInfo)
        {
            await LogMessageAsync(debugBuilder.ToString());
        }

        return (amount, currency);
    }

    private async Task<string> GetWorldlineLocaleForCurrentLanguageAsync(int languageId)
    {
        // An id of zero or less, or one that finds no language, falls back to the working
        // language.
        var language = languageId > 0 ? await _languageService.GetLanguageByIdAsync(languageId) : null;

        language ??= await _workContext.GetWorkingLanguageAsync();
        return WorldlineLocaleHelper.Map(language?.LanguageCulture);
    }

    public async Task<(WorldlinePaymentResponse response, bool isCancelled)> GetPaymentByReferenceAsync(WorldlinePaymentReference reference, int storeId)
    {
        // A missing or empty reference yields no payment and not cancelled.
        if (reference == null || reference.IsEmpty)
        {
            return (null, false);
        }

        // A direct payment reference is never reported as cancelled.
        if (reference.IsPayment)
        {
            return (await GetPaymentAsync(reference.Id, storeId), false);
        }

        // Any other reference is treated as a hosted checkout id. Cancellation is read from the
        // checkout status even when no payment was created.
        var hostedCheckoutResponse = await GetHostedCheckoutAsync(reference.Id, storeId);
        var status = hostedCheckoutResponse?.Status;

        var isCancelled = WorldlinePaymentStatus.Is(status, WorldlineHostedCheckoutStatus.CancelledByConsumer);

        var createdPaymentData = hostedCheckoutResponse?.Payment;
        if (_showDebugInfo)
        {
            await LogMessageAsync($"Checkout: {reference.Id}, Status: {hostedCheckoutResponse?.Status}, PaymentId: {createdPaymentData?.Id}, PaymentStatus: {createdPaymentData?.Status}");
        }

        // No payment has been created yet, but the cancellation flag is still returned.
        if (string.IsNullOrWhiteSpace(createdPaymentData?.Id))
        {
            return (null, isCancelled);
        }

        // Prefers the full payment record. If the fetch returns null or throws a
        // WorldlineException, the summary embedded in the checkout is returned instead. Other
        // exceptions propagate to the caller.
        try
        {
            var payment = await GetPaymentAsync(createdPaymentData.Id, storeId);
            return (payment ?? createdPaymentData, isCancelled);
        }
        catch (WorldlineException e)
        {
            await _logger.WarningAsync($"Could not fetch payment with id {createdPaymentData.Id}. {e.Message}", e);
            return (createdPaymentData, isCancelled);
        }
    }
}
