/*
 * Reconciles amounts reported by Worldline with the order. ProcessCsrAsync turns a reported
 * refunded amount into an offline full or partial refund in nopCommerce, and does nothing while
 * RefundAsync's per-order flag is in the cache. ProcessIpnAsync compares a payment amount with the
 * order total converted to the payment's currency. It tolerates less than a cent of difference and
 * throws NopException beyond that.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Services
{
    public partial class WorldlinePaymentManager : IWorldlinePaymentManager
    {
        public async Task ProcessCsrAsync(WorldlinePaymentResponse payment, Order order, WorldlinePaymentSettings settings)
        {
            var amountOfMoney = payment.Amount;
            // A missing, zero or negative amount ends processing with no change.
            var paymentAmount = amountOfMoney?.ToDecimal() ?? decimal.Zero;
            if (paymentAmount <= decimal.Zero)
                return;

            var isRefundInProgress = await _staticCacheManager.GetAsync(new CacheKey(string.Format(WorldlineDefaults.RefundInProgressCacheKey, order.Id)), () => false);
            if (isRefundInProgress)
                return;

            order = await _orderService.GetOrderByIdAsync(order.Id);

            var refundAmount = paymentAmount;
            // In multi-currency mode, an amount in the customer's currency is divided by the
            // order's rate to get the store currency: 110.00 at rate 1.10 gives 100.00. Amounts in
            // other currencies are used as reported.
            if (settings.SupportMultiCurrency && order.CurrencyRate > decimal.Zero && string.Equals(order.CustomerCurrencyCode, amountOfMoney.CurrencyCode, StringComparison.OrdinalIgnoreCase))
                refundAmount = paymentAmount / order.CurrencyRate;
            refundAmount = Math.Round(refundAmount, 2, MidpointRounding.AwayFromZero);

            // The reported amount is treated as the total refunded so far, and only the part not
            // yet booked is applied: a total of 100, with 30 refunded and 50 reported, gives 20.
            var amountToRefund = refundAmount - order.RefundedAmount;
            if (amountToRefund < 0.01m)
                return;

            // This is a full refund when the reported total matches the order total within a cent;
            // the comparison uses the total, not the remaining part.
            if (Math.Abs(order.OrderTotal - refundAmount) < 0.01m && _orderProcessingService.CanRefundOffline(order))
            {
                await _orderProcessingService.RefundOfflineAsync(order);

                await SaveOrderNoteAsync(order, $"Worldline(CSR) : Payment Id : {payment.Id} - Refunded Amount : {amountOfMoney}", false, false);

                return;
            }

            if (_orderProcessingService.CanPartiallyRefundOffline(order, amountToRefund))
            {
                await _orderProcessingService.PartiallyRefundOfflineAsync(order, amountToRefund);

                await SaveOrderNoteAsync(order, $"Worldline(CSR) : Payment Id : {payment.Id} - Refunded Amount : {amountOfMoney} - Partial refunded amount ({FormatAmount(amountToRefund)})", false, false);

                return;
            }

            // The order's state allows neither refund, so an error note records the current
            // payment status instead.
            await SaveOrderNoteAsync(order, $"Worldline(CSR) : Payment Id : {payment.Id} - Refunded Amount : {amountOfMoney} - Your payment status : {order.PaymentStatus}", true, false);
        }

        public async Task ProcessIpnAsync(WorldlinePaymentResponse payment, Order order, WorldlinePaymentSettings settings)
        {
            // Without a payment amount there is nothing to compare.
            if (payment.Amount?.Amount == null)
                return;

            var strMessage = new StringBuilder();
            strMessage.AppendLine("Worldline IPN Processing Information:");
            strMessage.AppendLine($"Order total: {order.OrderTotal} {order.CustomerCurrencyCode}, Exchange rate: {order.CurrencyRate}, Multi-Currency: {settings.SupportMultiCurrency}");

            (var orderTotal, var orderCurrency) = await GetCurrencyAmountFromOrderAsync(order.OrderTotal, order, settings.SupportMultiCurrency);

            var paymentAmount = payment.Amount.ToDecimal();

            strMessage.AppendLine($"Calculated Amount: {orderTotal} {orderCurrency.CurrencyCode}, Worldline Payment Amount: {payment.Amount}");

            var isSameCurrency = string.Equals(orderCurrency.CurrencyCode, payment.Amount.CurrencyCode, StringComparison.OrdinalIgnoreCase);
            var difference = Math.Abs(paymentAmount - orderTotal);
            // In the same currency, a difference under half a cent passes, with only a debug log.
            if (isSameCurrency && difference < 0.005m)
            {
                if (_showDebugInfo)
                    await LogMessageAsync(strMessage.ToString());

                return;
            }

            // A difference under a cent is accepted with an error note: an order of 10.00 paid as
            // 9.995 differs by exactly 0.005, so it lands here.
            if (isSameCurrency && difference < 0.01m)
            {
                await SaveOrderNoteAsync(order, $"IPN user amount ({paymentAmount}) rounded from ({orderTotal}) for order id: {order.Id}", true, false);
                return;
            }

            // A currency mismatch reaches this point whatever the difference is.
            if (_showDebugInfo)
                await LogMessageAsync(strMessage.ToString());

            var errorMessage = new StringBuilder();
            errorMessage.AppendLine($"{payment.Amount} should be {FormatAmount(orderTotal)} {orderCurrency.CurrencyCode} for order id: {order.Id}");
            if (settings.SupportMultiCurrency)
                errorMessage.AppendLine($"Order currency rate: {order.CurrencyRate}, Actual currency rate: {orderCurrency.Rate}");

            await SaveOrderNoteAsync(order, errorMessage.ToString(), true, false);

            // The note is saved before throwing. ProcessSuccessReturnAsync calls this method after
            // marking the order paid, so the throw comes after that step.
            throw new NopException(errorMessage.ToString());
        }
    }
}
