/*
 * Refunds Worldline payments for an order, deletes the stored token when a recurring payment is
 * cancelled, and holds the recurring checks and note writing that the other parts of this class
 * call. RefundAsync reads the authorized payment id, sets a short-lived per-order cache flag,
 * calls the refund endpoint and maps the outcome to a payment status. ProcessCsrAsync reads that
 * same flag and does nothing while it is set. CancelRecurringPaymentAsync deletes the token that
 * SaveTokenNoteAsync stored in SubscriptionTransactionId. SaveOrderNoteAsync is the note writer
 * that the refund, notification and reconciliation code all go through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Catalog;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Services;

/// <summary>
/// Payment manager for Worldline.
/// </summary>
public partial class WorldlinePaymentManager : IWorldlinePaymentManager
{
    #region Constants

    private static readonly Regex _expressionRemoveEscapeJsonChars = new(@"[^\p{L}|^\{|^\:|^\}|\-|^\s|^.\,|^\""|^\\|^\/|^\[|^\]]", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex _expressionRemoveDoubleSpace = new(@"\s+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex _expressionAZ = new(@"[A-Z]", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Allowed values are a lookup set, not a range: 24 is in it, while 23 and 30 are not.
    /// </summary>
    private static readonly int[] _supportedColorDepths = [1, 4, 8, 15, 16, 24, 32, 48];
    /// <summary>
    /// Matches each run of characters other than ASCII letters, digits, hyphen and underscore, so a
    /// run such as " #/" counts as one match.
    /// </summary>
    private static readonly Regex _merchantReferenceDisallowedCharacters = new(@"[^A-Za-z0-9\-_]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Needs at least ten digits in all, and the pid group keeps all but the last two: 123456789012
    /// gives pid 1234567890.
    /// </summary>
    private static readonly Regex OperationIdRegex = new(@"^(?<pid>\d{8,})\d{2}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Finds exactly 32 hexadecimal digits standing alone; the lookarounds reject a 32-digit slice
    /// taken out of a longer hex run.
    /// </summary>
    private static readonly Regex NopCommerceOrderGuidRegex = new(@"(?<![0-9a-fA-F])[0-9a-fA-F]{32}(?![0-9a-fA-F])", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    #endregion

    #region Nested classes

    /// <summary>
    /// Line items together with an added and a deducted amount.
    /// </summary>
    private class LineItemTotals
    {
        public List<WorldlineLineItem> Items { get; } = new();

        public long Surcharge { get; set; }

        public long Deduction { get; set; }

        /// <summary>
        /// Kept apart from the item amounts and not counted in Total.
        /// </summary>
        public long TaxAmount { get; set; }

        /// <summary>
        /// An item without an amount counts as 0. For example, items of 1000 and 250 with a
        /// surcharge of 100 and a deduction of 50 give 1300.
        /// </summary>
        public long Total => Items.Sum(item => item.AmountOfMoney?.Amount ?? 0) + Surcharge - Deduction;
    }

    #endregion

    #region Refund & Cancel

    /// <summary>
    /// Refund a payment against the transaction stored at capture time.
    /// </summary>
    public virtual async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
    {
        var result = new RefundPaymentResult();
        var order = refundPaymentRequest.Order;
        var settings = await LoadSettingsAsync(order.StoreId);

        // Without a payment id, the method sends nothing and sets no refund flag.
        var paymentId = TryGetAuthorizedPaymentId(order);
        if (paymentId is null)
        {
            result.AddError("Transaction id not found.");
            return result;
        }

        // Mark the refund as in progress.
        var refundInProgressCacheKey = new CacheKey(string.Format(WorldlineDefaults.RefundInProgressCacheKey, order.Id)) { CacheTime = 5 };
        // While this flag is present, ProcessCsrAsync skips refund notifications for the order, so
        // a refund started here is not booked a second time from the notification. It is not
        // removed at the end; it lapses with the cache time set on the key.
        await _staticCacheManager.SetAsync(refundInProgressCacheKey, true);

        try
        {
            // The amount sent is the requested refund passed through the order's currency
            // settings, paired with the currency code that the conversion returns.
            var (amount, currency) = await GetCurrencyAmountFromOrderAsync(refundPaymentRequest.AmountToRefund, order, settings.SupportMultiCurrency);

            var refundResult = await _apiClient.RefundPaymentAsync(
                paymentId,
                new WorldlineRefundRequest
                {
                    AmountOfMoney = WorldlineAmountOfMoney.Create(amount, currency.CurrencyCode)
                },
                GetCredentials(settings));

            if (_showDebugInfo)
                await LogMessageAsync($"[ORDER {order.Id}][REFUND] paymentId:{paymentId}, OPID: {refundResult?.Id} STATUS: {refundResult?.Status}; AMOUNT: {refundResult?.Amount}");

            // A null response counts as a decline, the same as a status that the accepted check
            // rejects.
            if (refundResult is null || !WorldlineRefundStatus.IsAccepted(refundResult.Status))
            {
                result.AddError($"Refund {refundResult?.Status}. Please ensure sufficient merchant balance to process this refund.");
                return result;
            }

            result.NewPaymentStatus = refundPaymentRequest.IsPartialRefund ? PaymentStatus.PartiallyRefunded : PaymentStatus.Refunded;
            // A refund that brings the refunded sum up to the order total is marked Refunded even
            // when flagged partial: a total of 100 with 60 already refunded and 40 now gives
            // Refunded.
            if (order.OrderTotal == order.RefundedAmount + refundPaymentRequest.AmountToRefund)
                result.NewPaymentStatus = PaymentStatus.Refunded;

            await SaveOrderNoteAsync(order, $"refundedTransactionId: {refundResult.Id}, paymentId: {paymentId}, amount: {refundResult.Amount}, Status: {refundResult.Status}");
        }
        catch (WorldlineException wex)
        {
            if (_showDebugInfo)
                await LogMessageAsync($"[ORDER {order.Id}][REFUND] Error: {wex.Message}");
            // When the exception carries a declined refund, its status goes in front of the
            // message.
            result.AddError(wex.DeclinedRefund != null
                ? $"Refund {wex.DeclinedRefund.Status}: {wex.Message}"
                : wex.Message);
        }
        catch (Exception ex)
        {
            if (_showDebugInfo)
                await LogMessageAsync($"[ORDER {order.Id}][REFUND] Error: {ex.Message}");
            // The inner exception's message is preferred, because it is often more specific than
            // the wrapper's.
            result.AddError(ex.InnerException?.Message ?? ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Cancel a recurring payment.
    /// </summary>
    public virtual async Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest)
    {
        var result = new CancelRecurringPaymentResult();
        var order = cancelPaymentRequest.Order;
        // A null order gives a result with no errors, and no call is made.
        if (order == null)
            return result;

        try
        {
            var settings = await LoadSettingsAsync(order.StoreId);

            // The stored Worldline token is kept in SubscriptionTransactionId.
            var tokenId = EmptyToNull(order.SubscriptionTransactionId);
            if (tokenId is not null)
            {
                await _apiClient.DeleteTokenAsync(tokenId, GetCredentials(settings));
                await SaveOrderNoteAsync(order, "[WORLDLINE] - token deleted");
            }
            else
            {
                await SaveOrderNoteAsync(order, $"[WORLDLINE] - NoRecurringToken");
            }
        }
        catch (Exception exc)
        {
            // Failures are logged as warnings and noted on the order, but they are not added to
            // the result, so the caller gets a result without errors.
            await _logger.WarningAsync($"[CANCELRECURRINGPAYMENT] Order: {order.Id} - Error: {exc.Message}", exc);
            await SaveOrderNoteAsync(order, $"[WORLDLINE] - CancelRecurringPayment => {exc.Message}", error: true);
        }

        return result;
    }

    #endregion
    #region Methods (utilities)

    /// <summary>
    /// Check if the order has already a recurring product in it
    /// </summary>
    /// <param name="order">Order instance</param>
    /// <returns>True if has a recurring product, False if not</returns>
    public virtual async Task<bool> IsRecurringOrderAsync(Order order)
    {
        var productIds = (await _orderService.GetOrderItemsAsync(order.Id))
            .Select(oi => oi.ProductId)
            .Distinct()
            .ToArray();

        // An order without items is not recurring, and the product service is not queried.
        var recurring = productIds.Any();
        if (recurring)
            recurring = await _productService.HasAnyRecurringProductAsync(productIds);

        return recurring;
    }

    /// <summary>
    /// Check if the shoppingcart has already a recurring product in it
    /// </summary>
    /// <param name="cart">ShoppingCartItem list instance</param>
    /// <returns>True if has a recurring product, False if not</returns>
    public virtual async Task<bool> IsRecurringCartAsync(IList<ShoppingCartItem> cart)
    {
        // A null or empty cart is not recurring, and the cart service is not called.
        var isRecurring = cart != null && cart.Any();

        if (isRecurring)
            isRecurring = await _shoppingCartService.ShoppingCartIsRecurringAsync(cart);

        return isRecurring;
    }

    /// <summary>
    /// Add an entry to the order's notes for logging transaction status.
    /// </summary>
    /// <param name="order">Order entity</param>
    /// <param name="note">Note message</param>
    /// <param name="error">Whether it is an error or warning</param>
    /// <param name="displayToCustomer">Whther it should also be displayed to the customer</param>
    public virtual async Task SaveOrderNoteAsync(Order order, string note, bool error = false, bool displayToCustomer = false)
    {
        //logging
        if (error)
        {
            // Error notes also go to the system log; the order note is written in every case, with
            // a UTC timestamp.
            await _logger.ErrorAsync(note);
        }

        //order note
        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = order.Id,
            Note = note,
            DisplayToCustomer = displayToCustomer,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    #endregion
}
