/*
 * Brings a store order in line with a Worldline payment response. It records the payment id,
 * status and product name on the order and writes an order note when the status changes. It then
 * passes the order to the success, notification or return handler that fits the payment state. All
 * of this runs under a lock keyed by the order guid, and the order is read again inside the lock,
 * so concurrent calls for one order take turns and each sees the latest saved data.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;
using MelveVo.Plugin.Payments.WorldlinePayment.Helpers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Services;

public partial class WorldlinePaymentManager : IWorldlinePaymentManager
{
    #region Methods

    /// <summary>
    /// Synchronizes the specified payment response.
    /// </summary>
    /// <param name="payment">The Worldline payment response.</param>
    /// <param name="order">The order.</param>
    /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
    public async Task CheckPaymentAsync(WorldlinePaymentResponse payment, Order order)
    {
        // A null payment or order returns without touching anything.
        if (payment == null || order == null)
            return;

        // The using declaration holds the lock until the method returns. The 30000 is passed as
        // the lock's wait argument.
        using var orderLock = await WorldlineOrderLock.LockAsync(order.OrderGuid, 30000);

        // The order is reloaded after the lock is taken, so changes saved by another caller while
        // this one waited are seen. A missing or deleted order ends the sync.
        order = await _orderService.GetOrderByIdAsync(order.Id);
        if (order == null || order.Deleted)
            return;

        // Orders paid with another payment method are left alone.
        if (!string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
            return;

        var settings = await LoadSettingsAsync(order.StoreId);
        var paymentStatus = WorldlinePaymentStatus.Normalize(payment.Status);
        var paymentState = WorldlinePaymentStatus.GetState(payment);
        // The last saved Worldline status lives in AuthorizationTransactionResult. A
        // case-insensitive comparison with the normalized status decides whether the status is
        // saved and a note is written.
        var currentStatus = order.AuthorizationTransactionResult ?? string.Empty;
        var statusChanged = !string.Equals(currentStatus, paymentStatus, StringComparison.OrdinalIgnoreCase);
        var paymentId = GetPaymentId(payment.Id);
        var paymentProductName = WorldlineLocaleHelper.GetProductName(payment.PaymentProductId);

        if (_showDebugInfo)
        {
            await LogMessageAsync($"Order {order.Id} payment sync. Current payment status: {order.PaymentStatus}. Worldline payment id: {payment.Id}. Worldline status: {paymentStatus}. Worldline state: {paymentState}. Current code: {currentStatus}. Payment product: {paymentProductName}");
        }

        var updateOrder = false;

        // A payment id that differs from the stored one is either ignored or adopted. It is
        // ignored when the order already has an id and is no longer Pending: the other payment
        // then only gets a transaction note, and only if it succeeded, and the order is not
        // changed. Otherwise the new id is stored and the status counts as changed, so a note is
        // written even when the status text is the same.
        if (!string.IsNullOrWhiteSpace(paymentId)
            && !string.Equals(order.AuthorizationTransactionId, paymentId, StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrWhiteSpace(order.AuthorizationTransactionId)
                && order.PaymentStatus != PaymentStatus.Pending)
            {
                if (_showDebugInfo)
                {
                    await LogMessageAsync($"Order {order.Id} ignored different Worldline payment {paymentId}. Status: {paymentStatus}. Existing payment: {order.AuthorizationTransactionId}.");
                }

                if (WorldlinePaymentStatus.IsSuccess(payment))
                {
                    await SaveTransactionNoteAsync(order, payment, paymentId);
                }

                return;
            }
            else
            {
                order.AuthorizationTransactionId = paymentId;
                updateOrder = true;
                statusChanged = true;

                await SaveOrderReferenceAsync(order,
                    WorldlinePaymentReference.Payment(paymentId));
            }
        }

        if (statusChanged)
        {
            order.AuthorizationTransactionResult = paymentStatus;
            updateOrder = true;
        }

        // The product name is written only into an empty AuthorizationTransactionCode, capped at
        // 100 characters, so the first name stays.
        if (!string.IsNullOrWhiteSpace(paymentProductName) && string.IsNullOrWhiteSpace(order.AuthorizationTransactionCode))
        {
            order.AuthorizationTransactionCode = LimitBasicCharacterSet(paymentProductName, 100);
            updateOrder = true;
        }

        // All field changes above are saved in a single update.
        if (updateOrder)
        {
            await _orderService.UpdateOrderAsync(order);
        }

        if (statusChanged)
        {
            var noteBuilder = new StringBuilder();
            noteBuilder.AppendLine($"Worldline payment is {paymentId}. Worldline payment status is {paymentStatus}");

            if (!string.IsNullOrWhiteSpace(paymentProductName))
            {
                noteBuilder.AppendLine($"Payment product: {paymentProductName}");
            }

            if (payment.Amount is not null)
            {
                noteBuilder.AppendLine($"Worldline amount: {payment.Amount}");
            }

            if (!string.IsNullOrWhiteSpace(payment.ErrorMessage))
            {
                noteBuilder.AppendLine($"Worldline error: {payment.ErrorMessage}");
            }

            await SaveOrderNoteAsync(order, noteBuilder.ToString());

            // Refunded payments go through ProcessCsrAsync only when the status changed, so a
            // repeated refunded response does not run it again.
            if (paymentState == WorldlinePaymentState.Refunded)
                await ProcessCsrAsync(payment, order, settings);
            await SavePaymentMethodAsync(order, paymentProductName);
        }

        // The handler runs on every sync whether or not the status changed; only the Failed path
        // also receives the flag. CaptureRequested counts as paid only when
        // MarkCaptureRequestedAsPaid is set, otherwise it goes to the notification handler with
        // true, while Authorized passes false. Open, Pending and unknown states do nothing more.
        switch (paymentState)
        {
            case WorldlinePaymentState.Paid:
            case WorldlinePaymentState.Refunded:
                await ProcessSuccessReturnAsync(payment, order, settings);
                break;
            case WorldlinePaymentState.CaptureRequested:
                if (settings.MarkCaptureRequestedAsPaid)
                {
                    await ProcessSuccessReturnAsync(payment, order, settings);
                }
                else
                {
                    await ProcessNotificationAsync(payment, order, settings, true);
                }

                break;
            case WorldlinePaymentState.Authorized:
                await ProcessNotificationAsync(payment, order, settings, false);
                break;
            case WorldlinePaymentState.Failed:
                await ProcessReturnAsync(payment, order, paymentStatus, statusChanged);
                break;
            case WorldlinePaymentState.Open:
            case WorldlinePaymentState.Pending:
            default:
                break;
        }
    }

    #endregion
}
