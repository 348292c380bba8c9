/*
 * Builds gateway line items from a placed order using the totals stored on the order, without
 * recalculating anything, and builds the customer block for a hosted checkout. Line items follow
 * the same order as the cart version: products, a subtotal adjustment, discounts, shipping as a
 * surcharge, the fee, gift cards and reward points. Every amount goes through ConvertAmount with
 * one shared conversion value. The customer block combines the billing address with the account
 * and leaves out sub-blocks that would be empty.
 */
using System.Globalization;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;
using MelveVo.Plugin.Payments.WorldlinePayment.Services.Api;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Services;

public partial class WorldlinePaymentManager : IWorldlinePaymentManager
{
    private async Task<LineItemTotals> GetOrderLineItemsAsync(Order order, decimal amount, Currency currency, bool supportMultiCurrency)
    {
        var lineItems = new LineItemTotals();
        string currencyCode = currency.CurrencyCode;
        // One conversion value is passed by ref to every ConvertAmount call, so the rate set here
        // and any state ConvertAmount keeps are shared across all items of the order.
        CurrencyConversion conversion = default;
        conversion.rate = GetRateFromOrder(order, currency, supportMultiCurrency);
        decimal itemsTotal = decimal.Zero;

        foreach (OrderItem orderItem in await _orderService.GetOrderItemsAsync(order.Id))
        {
            Product? product = await _productService.GetProductByIdAsync(orderItem.ProductId);
            // A product that no longer exists is named "Product #id" and is sent without a SKU.
            string name = product != null
                ? await _localizationService.GetLocalizedAsync(product, p => p.Name, order.CustomerLanguageId)
                : $"Product #{orderItem.ProductId}";
            AddItem(lineItems, name, orderItem.Quantity, ConvertAmount(orderItem.PriceInclTax, ref conversion), currencyCode, product?.Sku, true);
            itemsTotal += orderItem.PriceInclTax;
        }

        // Uses the same half-cent rule as the cart builder: only a positive gap above 0.005 adds
        // an item.
        decimal subtotalDifference = order.OrderSubtotalInclTax - itemsTotal;
        if (subtotalDifference > 0.005m)
            AddItem(lineItems, "Subtotal adjustment", 1, ConvertAmount(subtotalDifference, ref conversion), currencyCode, null, false);

        if (order.OrderSubTotalDiscountInclTax > decimal.Zero)
            AddItem(lineItems, "Subtotal discount", 1, -ConvertAmount(order.OrderSubTotalDiscountInclTax, ref conversion), currencyCode, null, false);

        // Shipping is stored in minor units as the Surcharge, not as a line item.
        if (order.OrderShippingInclTax > decimal.Zero)
            lineItems.Surcharge = WorldlineAmountOfMoney.ToMinorUnits(ConvertAmount(order.OrderShippingInclTax, ref conversion), currencyCode);

        if (order.PaymentMethodAdditionalFeeInclTax > decimal.Zero)
            AddItem(lineItems, "Payment method fee", 1, ConvertAmount(order.PaymentMethodAdditionalFeeInclTax, ref conversion), currencyCode, null, false);

        if (order.OrderDiscount > decimal.Zero)
            AddItem(lineItems, "Order discount", 1, -ConvertAmount(order.OrderDiscount, ref conversion), currencyCode, null, false);

        // Each gift card usage recorded for the order becomes its own negative item.
        foreach (GiftCardUsageHistory giftCardUsage in await _giftCardService.GetGiftCardUsageHistoryAsync(order))
        {
            if (giftCardUsage.UsedValue > decimal.Zero)
                AddItem(lineItems, "Gift card", 1, -ConvertAmount(giftCardUsage.UsedValue, ref conversion), currencyCode, null, false);
        }

        // Reward points are read through the redeemed history entry. A missing entry or zero use
        // adds nothing.
        if (order.RedeemedRewardPointsEntryId.HasValue)
        {
            RewardPointsHistory? rewardPoints = await _rewardPointService.GetRewardPointsHistoryEntryByIdAsync(order.RedeemedRewardPointsEntryId.Value);
            if (rewardPoints != null && rewardPoints.UsedAmount > decimal.Zero)
                AddItem(lineItems, "Reward points", 1, -ConvertAmount(rewardPoints.UsedAmount, ref conversion), currencyCode, null, false);
        }

        ReconcileTotal(lineItems, amount, currencyCode);
        return lineItems;
    }

    private async Task<WorldlineCustomer?> GetHostedCustomerAsync(Customer? customer, Address? billingAddress, string? locale)
    {
        // Prefers a valid billing address email, then a valid account email, then null.
        string? email = (CommonHelper.IsValidEmail(billingAddress?.Email) ? billingAddress.Email : (CommonHelper.IsValidEmail(customer?.Email) ? customer.Email : null));
        string? phone = NormalizePhoneNumber(billingAddress?.PhoneNumber);
        WorldlinePersonalName? personalName = BuildPersonalName(billingAddress);
        // Contact details and personal information are built only when there is something to put
        // in them. MerchantCustomerId is the customer id formatted with the invariant culture.
        // These are the same blocks that CorrectOrderOnKnownErrorAsync removes when the gateway
        // rejects them.
        return new WorldlineCustomer
        {
            MerchantCustomerId = customer?.Id.ToString(CultureInfo.InvariantCulture),
            Locale = locale,
            BillingAddress = await GetWorldlineAddressAsync(billingAddress),
            ContactDetails = ((email != null || phone != null) ? new WorldlineContactDetails
            {
                EmailAddress = LimitBasicCharacterSet(email, 70),
                PhoneNumber = phone
            } : null),
            PersonalInformation = ((personalName != null) ? new WorldlinePersonalInformation
            {
                Name = personalName
            } : null)
        };
    }
}
