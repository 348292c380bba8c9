/*
 * Links Worldline payments to nopCommerce orders and carries out capture. An order is found from a
 * payment in one of three ways: an order GUID taken from the payment's merchant parameters or
 * merchant reference, a transaction id on the order, or a reference stored as a generic attribute
 * on the order. Capture reads the payment's current state from the gateway first. It then either
 * reports an existing capture, refuses, or requests a final capture of the full order total in the
 * order's currency.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Data;
using Nop.Web.Framework.Infrastructure.Extensions;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Services;

public partial class WorldlinePaymentManager : IWorldlinePaymentManager
{
    #region Order helper functions

    /// <summary>
    /// Metadata comes from parsing MerchantParameters with ParseCallbackData. Missing keys and
    /// blank values both give null.
    /// </summary>
    public virtual string GetMetadata(WorldlinePaymentResponse payment, string key)
    {
        if (payment == null || string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        return ParseCallbackData(payment.MerchantParameters).TryGetValue(key, out var value) ? EmptyToNull(value) : null;
    }

    /// <summary>
    /// A GUID from the metadata wins. Otherwise the merchant reference is matched with
    /// NopCommerceOrderGuidRegex and parsed in "N" format, which is 32 hex digits with no hyphens.
    /// A null payment gives null.
    /// </summary>
    public virtual Guid? GetOrderGuid(WorldlinePaymentResponse payment)
    {
        var metadataGuid = GetMetadata(payment, WorldlineDefaults.MetadataOrderGuid);
        if (!string.IsNullOrWhiteSpace(metadataGuid) && Guid.TryParse(metadataGuid, out var parsedGuid))
        {
            return parsedGuid;
        }

        var match = NopCommerceOrderGuidRegex.Match(payment?.MerchantReference ?? "");
        return match.Success && Guid.TryParseExact(match.Value, "N", out parsedGuid) ? parsedGuid : null;
    }

    /// <summary>
    /// A blank or unparseable GUID string gives null without querying the database.
    /// </summary>
    public virtual async Task<Order> GetNopCommerceOrderAsync(string orderGuidStr)
    {
        if (string.IsNullOrWhiteSpace(orderGuidStr))
        {
            return null;
        }

        Guid orderGuid;
        if (!Guid.TryParse(orderGuidStr, out orderGuid))
        {
            return null;
        }

        var order = await _orderService.GetOrderByGuidAsync(orderGuid);
        // The lookup is repeated up to OrderLookupRetries times, waiting OrderLookupDelayMs before
        // each attempt. The longest wait is therefore their product.
        for (var i = 0; order == null && i < WorldlineDefaults.OrderLookupRetries; i++)
        {
            await Task.Delay(WorldlineDefaults.OrderLookupDelayMs);
            order = await _orderService.GetOrderByGuidAsync(orderGuid);
        }

        if (order != null)
        {
            // A found order is loaded again by its id before it is returned.
            order = await _orderService.GetOrderByIdAsync(order.Id);
        }

        return order;
    }

    /// <summary>
    /// The input is first normalised by GetPaymentId. It matches an order by either its
    /// authorization or its capture transaction id, and the first match is returned.
    /// </summary>
    public virtual async Task<Order> GetOrderByPaymentIdAsync(string paymentId)
    {
        paymentId = GetPaymentId(paymentId);
        if (string.IsNullOrWhiteSpace(paymentId))
        {
            return null;
        }

        var orders = await _orderRepository.GetAllAsync(query => query
            .Where(order => order.AuthorizationTransactionId == paymentId
                || order.CaptureTransactionId == paymentId), null, true);

        return orders.FirstOrDefault();
    }

    /// <summary>
    /// A reference saved as a store-scoped generic attribute takes priority. Otherwise the
    /// authorization transaction id is treated as a direct payment reference.
    /// </summary>
    public virtual async Task<WorldlinePaymentReference> GetOrderReferenceAsync(Order order)
    {
        if (order == null)
        {
            return null;
        }

        var reference = WorldlinePaymentReference.Parse(await _genericAttributeService.GetAttributeAsync<string>(order, WorldlineDefaults.OrderReferenceAttribute, order.StoreId));
        if (reference != null)
        {
            return reference;
        }

        return !string.IsNullOrWhiteSpace(order.AuthorizationTransactionId) ? WorldlinePaymentReference.Payment(order.AuthorizationTransactionId) : null;
    }

    public virtual async Task SaveOrderReferenceAsync(Order order, WorldlinePaymentReference reference)
    {
        if (order == null)
        {
            return;
        }

        // The reference is saved in serialized form under the order's store. A null reference
        // saves null.
        await _genericAttributeService.SaveAttributeAsync(order, WorldlineDefaults.OrderReferenceAttribute, reference?.Serialize(), order.StoreId);
    }

    private static string TryGetAuthorizedPaymentId(Order order)
    {
        if (!string.IsNullOrWhiteSpace(order.AuthorizationTransactionId))
        {
            return order.AuthorizationTransactionId.Trim();
        }

        return null;
    }

    #endregion

    #region INopPaymentPlugin

    /// <summary>
    /// Capture needs an authorization id and a current gateway state. An order that is already paid
    /// is reported as paid without a new request. A capture-requested order is also reported as
    /// paid if MarkCaptureRequestedAsPaid is set, and otherwise refused. Any state other than
    /// authorized is refused. Only an authorized payment gets a new capture request.
    /// </summary>
    public virtual async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
    {
        var result = new CapturePaymentResult();
        var order = capturePaymentRequest.Order;
        var settings = await LoadSettingsAsync(order.StoreId);
        var credentials = GetCredentials(settings);
        // The trimmed authorization transaction id, or null when it is blank.
        var paymentId = TryGetAuthorizedPaymentId(order);
        if (paymentId == null)
        {
            result.AddError("Worldline SIPS payment was not authorized before capture.");
            return result;
        }

        try
        {
            var paymentDetails = await _apiClient.GetPaymentDetailsAsync(paymentId, credentials);
            var currentState = WorldlinePaymentStatus.GetState(paymentDetails);
            // The existing payment id becomes the capture transaction id, because no new capture
            // is created here.
            if (currentState == WorldlinePaymentState.Paid
                || (currentState == WorldlinePaymentState.CaptureRequested && settings.MarkCaptureRequestedAsPaid))
            {
                result.CaptureTransactionId = paymentId;
                result.CaptureTransactionResult = paymentDetails.Status;
                result.NewPaymentStatus = PaymentStatus.Paid;
                await SaveOrderNoteAsync(order, $"Worldline payment {paymentId} is already capture requested/paid. Official status: {paymentDetails.Status}.", false, false);
                return result;
            }

            if (currentState == WorldlinePaymentState.CaptureRequested)
            {
                result.AddError($"Worldline payment {paymentId} is already capture requested. Wait for the official final status before requesting another capture.");
                return result;
            }

            if (currentState != WorldlinePaymentState.Authorized)
            {
                result.AddError($"Worldline payment {paymentId} cannot be captured from status {paymentDetails?.Status}.");
                return result;
            }

            // The order total is converted with the order's stored rate and sent in minor units.
            // IsFinal is set, so the whole amount is captured in one request.
            var (amount, currency) = await GetCurrencyAmountFromOrderAsync(order.OrderTotal, order, settings.SupportMultiCurrency);
            var capture = await _apiClient.CapturePaymentAsync(paymentId, new WorldlineCapturePaymentRequest
            {
                Amount = WorldlineAmountOfMoney.ToMinorUnits(amount, currency.CurrencyCode),
                IsFinal = true
            }, credentials);

            if (_showDebugInfo)
            {
                await LogMessageAsync($"Worldline OrderID={order.Id}: capture response for payment {paymentId}: Id={capture?.Id}. Status: {capture?.Status}");
            }

            // A null response or a failed state is reported as an error, and the payment status is
            // left unchanged.
            if (capture == null || WorldlinePaymentStatus.GetState(capture.Status, capture.StatusOutput?.StatusCategory) == WorldlinePaymentState.Failed)
            {
                result.AddError($"Worldline capture failed with status {capture?.Status}.");
                return result;
            }

            result.CaptureTransactionId = capture.Id;
            result.CaptureTransactionResult = capture.Status;
            // A capture that is only requested leaves the order Authorized unless
            // MarkCaptureRequestedAsPaid is set. Every other state that is not failed marks it
            // Paid.
            result.NewPaymentStatus = WorldlinePaymentStatus.GetState(capture.Status, capture.StatusOutput?.StatusCategory) == WorldlinePaymentState.CaptureRequested
                && !settings.MarkCaptureRequestedAsPaid ? PaymentStatus.Authorized : PaymentStatus.Paid;
            await SaveOrderNoteAsync(order, $"Worldline capture requested. Capture id: {capture.Id}. Authorization id: {paymentId}. Amount: {capture.Amount}. Status: {capture.Status}.", false, false);
        }
        catch (WorldlineException exception)
        {
            if (_showDebugInfo)
            {
                await LogMessageAsync($"Worldline OrderID={order.Id}: capture failed: {exception.Message}");
            }

            // Gateway errors pass their own message to the result. Other exceptions below use the
            // inner exception's message when there is one.
            result.AddError(exception.Message);
        }
        catch (Exception exception)
        {
            if (_showDebugInfo)
            {
                await LogMessageAsync($"Worldline OrderID={order.Id}: capture failed: {exception.Message}");
            }

            result.AddError(exception.InnerException?.Message ?? exception.Message);
        }

        return result;
    }

    #endregion
}
