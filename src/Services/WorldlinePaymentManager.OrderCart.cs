/*
 * Builds the gateway line-item breakdown for a shopping cart before an order exists, taking every
 * figure from nopCommerce's cart, tax and total calculation services. Figures are summed in the
 * primary store currency and each one is converted into the target currency when added. Product
 * lines come first, followed by an adjustment line, discounts, the payment fee, gift cards and
 * reward points as separate items. Shipping goes into the Surcharge field instead of an item.
 * ReconcileTotal then checks the result against the requested amount.
 */
using System.Text.Json;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Services;

public partial class WorldlinePaymentManager : IWorldlinePaymentManager
{
    private async Task<LineItemTotals> BuildOrderCartAsync(
            IList<ShoppingCartItem> cart,
            decimal amount,
            Currency currency,
            Customer customer)
    {
        // All service figures are in the primary store currency, and this helper converts each one
        // into the target currency.
        async Task<decimal> ConvertAmountAsync(decimal value) =>
            await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(value, currency);

        var lineItems = new LineItemTotals();
        string currencyCode = currency.CurrencyCode;
        // Product names are localized for the current working language.
        Language? language = await _workContext.GetWorkingLanguageAsync();
        decimal itemsTotal = 0;

        // Carrito — ítems de producto
        foreach (var item in cart)
        {
            var product = await _productService.GetProductByIdAsync(item.ProductId);
            if (product == null)
                continue;

            // The price is the line subtotal including discounts, then passed through tax
            // including tax. It covers all units of the item, not one unit.
            var (subTotal, _, _, _) = await _shoppingCartService.GetSubTotalAsync(item, true);
            var (price, _) = await _taxService.GetProductPriceAsync(product, subTotal, true, customer);
            var productName = await _localizationService.GetLocalizedAsync(
                product,
                p => p.Name,
                language?.Id ?? 0);

            AddItem(lineItems, productName, item.Quantity, await ConvertAmountAsync(price), currencyCode, product.Sku, true);

            // The running total stays in the primary currency so it can be compared with the
            // service subtotal below.
            itemsTotal += price;
        }

        var (subTotalDiscount, _, _, subTotalWithoutDiscount, _, _, _, _) =
            await _orderTotalCalculationService.GetShoppingCartSubTotalsAsync(cart);
        // Only a positive gap of more than half a cent becomes an "Adjustment" item. For example,
        // a subtotal of 50.00 against items summing to 49.98 adds 0.02. A negative gap is ignored.
        var subtotalDifference = subTotalWithoutDiscount - itemsTotal;
        if (subtotalDifference > 0.005m)
        {
            AddItem(lineItems, "Adjustment", 1, await ConvertAmountAsync(subtotalDifference), currencyCode, null, false);
        }

        if (subTotalDiscount > decimal.Zero)
        {
            // Discounts, gift cards and reward points are added as negated amounts.
            AddItem(lineItems, "Subtotal discount", 1, -await ConvertAmountAsync(subTotalDiscount), currencyCode, null, false);
        }

        // Envío
        var (shippingTotal, _, _, _) = await _orderTotalCalculationService.
            GetShoppingCartShippingTotalsAsync(cart);
        // The pattern skips both a null shipping total, which happens when shipping cannot be
        // calculated yet, and zero. Shipping is stored in minor units as the Surcharge.
        if (shippingTotal is > decimal.Zero)
        {
            lineItems.Surcharge = WorldlineAmountOfMoney.ToMinorUnits(await ConvertAmountAsync(shippingTotal.Value), currencyCode);
        }

        // Additional Gateway Fee
        var fee = await _paymentService.GetAdditionalHandlingFeeAsync(cart, PluginLog.SystemName);
        if (fee > decimal.Zero)
        {
            var (feeAmount, _) = await _taxService.GetPaymentMethodAdditionalFeeAsync(
                fee, true, customer);
            AddItem(lineItems, "Payment fee", 1, await ConvertAmountAsync(feeAmount), currencyCode, null, false);
        }

        var (_, orderDiscount, _, appliedGiftCards, _, redeemedRewardPointsAmount) =
            await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, null, true);
        if (orderDiscount > decimal.Zero)
        {
            AddItem(lineItems, "Order discount", 1, -await ConvertAmountAsync(orderDiscount), currencyCode, null, false);
        }

        // Gift Cards (usados en la orden)
        foreach (var giftCard in appliedGiftCards ?? new List<AppliedGiftCard>())
        {
            if (giftCard.AmountCanBeUsed <= 0)
                continue;
            AddItem(lineItems, "Gift Card", 1, -await ConvertAmountAsync(giftCard.AmountCanBeUsed), currencyCode, null, false);
        }

        if (redeemedRewardPointsAmount > decimal.Zero)
        {
            AddItem(lineItems, "Reward points", 1, -await ConvertAmountAsync(redeemedRewardPointsAmount), currencyCode, null, false);
        }

        // The sum of the items is reconciled against the requested amount in the target currency.
        ReconcileTotal(lineItems, amount, currencyCode);
        return lineItems;
    }
}
