using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Services;

/// <summary>
/// Represents a manager of Worldline payment
/// </summary>
public partial class WorldlinePaymentManager : IWorldlinePaymentManager
{
    #region Methods

    /// <summary>
    /// Converts the nop address into a Worldline personal address request model
    /// </summary>
    /// <param name="address">The nop address being converted</param>
    /// <returns>The Worldline personal address when the nop address is not empty; otherwise <c>null</c></returns>
    public virtual async Task<WorldlineAddressPersonal> ConvertAddressPersonalAsync(Address address)
    {
        if (address is null)
            return null;

        var (countryCode, stateName) = await GetAddressIsoCodeAsync(address);
        if (countryCode is null)
            return null;

        return new()
        {
            Name = BuildPersonalName(address),
            CompanyName = LimitBasicCharacterSet(EmptyToNull(address.Company), 40),
            Street = LimitBasicCharacterSet(EmptyToNull(address.Address1), 50),
            AdditionalInfo = LimitBasicCharacterSet(EmptyToNull(address.Address2), 50),
            Zip = LimitBasicCharacterSet(EmptyToNull(address.ZipPostalCode), 10),
            City = LimitBasicCharacterSet(EmptyToNull(address.City), 40),
            State = LimitBasicCharacterSet(stateName, 35),
            CountryCode = countryCode
        };
    }

    /// <summary>
    /// Processes the notification
    /// </summary>
    /// <param name="payment">The payment processed</param>
    /// <param name="order">The order of the payment</param>
    /// <param name="settings">The payment settings</param>
    /// <param name="captureRequested">Whether a capture was requested</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public virtual async Task ProcessNotificationAsync(WorldlinePaymentResponse payment, Order order, WorldlinePaymentSettings settings, bool captureRequested)
    {
        await SaveTransactionNoteAsync(payment, order);

        order = await _orderService.GetOrderByIdAsync(order.Id);
        if (!_orderProcessingService.CanMarkOrderAsAuthorized(order))
            return;

        await SaveTokenNoteAsync(payment, order);
        await _orderProcessingService.MarkAsAuthorizedAsync(order);
        await SaveOrderNoteAsync(order, captureRequested
            ? $"Worldline (id {payment.Id}) capture was requested."
            : $"Worldline (id {payment.Id}) was authorized.", false, false);
    }

    /// <summary>
    /// Processes the return
    /// </summary>
    /// <param name="payment">The payment processed</param>
    /// <param name="order">The order of the payment</param>
    /// <param name="status">The status of the payment</param>
    /// <param name="statusChanged">Whether the status of the payment has changed</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public virtual async Task ProcessReturnAsync(WorldlinePaymentResponse payment, Order order, string status, bool statusChanged)
    {
        order = await _orderService.GetOrderByIdAsync(order.Id);

        if (WorldlinePaymentStatus.Is(status, WorldlinePaymentStatus.PendingApproval))
        {
            if (statusChanged)
                await SaveOrderNoteAsync(order, $"Worldline (id {payment.Id}) returned with error '{payment.ErrorMessage}' on '{order.PaymentStatus}'.", true, false);

            return;
        }

        if (order.PaymentStatus is PaymentStatus.Authorized && _orderProcessingService.CanVoidOffline(order))
        {
            await _orderProcessingService.VoidOfflineAsync(order);
            await SaveOrderNoteAsync(order, $"Worldline (id {payment.Id}) was not approved on {status}.", false, false);
        }
    }

    /// <summary>
    /// Processes the success return
    /// </summary>
    /// <param name="payment">The payment processed</param>
    /// <param name="order">The order of the payment</param>
    /// <param name="settings">The payment settings</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public virtual async Task ProcessSuccessReturnAsync(WorldlinePaymentResponse payment, Order order, WorldlinePaymentSettings settings)
    {
        await SaveTransactionNoteAsync(payment, order);

        order = await _orderService.GetOrderByIdAsync(order.Id);
        if (_orderProcessingService.CanMarkOrderAsPaid(order))
        {
            await SaveTokenNoteAsync(payment, order);
            var paymentId = GetPaymentId(payment.Id);

            if (string.IsNullOrWhiteSpace(order.CaptureTransactionId) || string.Equals(order.CaptureTransactionId, paymentId, StringComparison.OrdinalIgnoreCase))
            {
                order.CaptureTransactionId = paymentId;
                order.CaptureTransactionResult = payment.Status;
                await _orderService.UpdateOrderAsync(order);
            }

            await _orderProcessingService.MarkOrderAsPaidAsync(order);

            if (WorldlinePaymentStatus.GetState(payment) == WorldlinePaymentState.CaptureRequested)
                await SaveOrderNoteAsync(order, $"Worldline (id {paymentId}) was captured.", false, false);
        }

        await ProcessIpnAsync(payment, order, settings);
    }

    #endregion
}
