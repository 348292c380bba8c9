/*
 * Writes the order records that follow a Worldline payment response: the stored token for
 * recurring orders, and a localized multi-line summary of the transaction. SaveTokenNoteAsync
 * keeps the token in SubscriptionTransactionId, the field that CancelRecurringPaymentAsync later
 * reads in order to delete it. SaveTransactionNoteAsync gathers status, amounts, card details and
 * status flags into one note, adding each optional line only when the response supplies the value.
 * GetCapturedAmount works out the captured figure from the payment's operations, or else from its
 * status.
 */
using System; using System.Linq; using System.Text; using System.Net; using System.Net.Http; using System.Net.Http.Json; using System.Security.Cryptography; using System.Collections.Generic; using System.Threading.Tasks; using System.Text.Json; using System.Net.Http.Headers;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;
using Nop.Core; using Nop.Core.Domain.Catalog; using Nop.Core.Domain.Customers; using Nop.Core.Domain.Directory; using Nop.Core.Domain.Discounts; using Nop.Core.Domain.Orders; using Nop.Core.Domain.Payments; using Nop.Core.Domain.Shipping; using Nop.Core.Domain.Tax; using Nop.Services.Common; using Nop.Services.Discounts; using Nop.Services.Directory; using Nop.Services.Localization; using Nop.Services.Orders; using Nop.Services.Payments; using Nop.Services.Shipping;
using MelveVo.Plugin.Payments.WorldlinePayment.Components; using MelveVo.Plugin.Payments.WorldlinePayment.Helpers; using static MelveVo.Plugin.Payments.WorldlinePayment.Components.WorldlineConstants;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Services;

public partial class WorldlinePaymentManager : IWorldlinePaymentManager
{
    public async Task SaveTokenNoteAsync(WorldlinePaymentResponse payment, Order order)
    {
        var token = EmptyToNull(payment.Token);
        // The token is updated only when it is non-empty, differs from the stored one by ordinal
        // case-sensitive comparison, and the order holds a recurring product. Receiving the same
        // token again writes nothing.
        if (token != null && !string.Equals(order.SubscriptionTransactionId, token, StringComparison.Ordinal)
            && await IsRecurringOrderAsync(order))
        {
            // The order is reloaded so the update starts from the stored row instead of the passed
            // instance.
            order = await _orderService.GetOrderByIdAsync(order.Id);
            order.SubscriptionTransactionId = token;
            await _orderService.UpdateOrderAsync(order);
            await SaveOrderNoteAsync(order,
                await _localizationService.GetResourceAsync(LocaleStringKeys.Token.Note), false, false);
        }
    }

    public async Task SaveTransactionNoteAsync(WorldlinePaymentResponse payment, Order order)
    {
        var output = payment.PaymentOutput;
        var cardOutput = output?.CardPaymentMethodSpecificOutput;
        // Takes the first non-null authorisation code among the card, redirect and mobile outputs.
        // An empty string from the card output still ends the search, and the blank check below
        // then drops it.
        var authorisationCode = cardOutput?.AuthorisationCode
            ?? output?.RedirectPaymentMethodSpecificOutput?.AuthorisationCode
            ?? output?.MobilePaymentMethodSpecificOutput?.AuthorisationCode;

        var note = new StringBuilder();
        note.AppendLine(await _localizationService.GetResourceAsync(LocaleStringKeys.Transaction.Header));
        // This is the payment status held by the passed order instance at call time; the Worldline
        // status is written two lines later.
        note.AppendLine($"{await _localizationService.GetResourceAsync(LocaleStringKeys.Transaction.Status)}: {order.PaymentStatus}");
        note.AppendLine($"{await _localizationService.GetResourceAsync(LocaleStringKeys.Transaction.TransactionId)}: {payment.Id}");
        // Settings are loaded for the order's store to choose between the test and live labels.
        note.AppendLine($"{await _localizationService.GetResourceAsync(LocaleStringKeys.Transaction.Mode)}: {(IsTestMode(await LoadSettingsAsync(order.StoreId)) ? await _localizationService.GetResourceAsync(LocaleStringKeys.Catalog.Test) : await _localizationService.GetResourceAsync(LocaleStringKeys.Catalog.Live))}");
        note.AppendLine($"{await _localizationService.GetResourceAsync(LocaleStringKeys.Transaction.WorldlineStatus)}: {payment.Status}");

        if (payment.StatusOutput?.StatusCode != null)
            note.AppendLine($"{await _localizationService.GetResourceAsync(LocaleStringKeys.Transaction.WorldlineCode)}: {payment.StatusOutput.StatusCode}");
        if (!string.IsNullOrWhiteSpace(payment.StatusOutput?.StatusCategory))
            note.AppendLine($"{await _localizationService.GetResourceAsync(LocaleStringKeys.Transaction.Category)}: {payment.StatusOutput.StatusCategory}");
        if (!string.IsNullOrWhiteSpace(output?.PaymentMethod))
            note.AppendLine($"{await _localizationService.GetResourceAsync(LocaleStringKeys.Transaction.Type)}: {output.PaymentMethod}");
        if (payment.PaymentProductId.HasValue)
            note.AppendLine($"{await _localizationService.GetResourceAsync(LocaleStringKeys.Transaction.Product)}: {payment.PaymentProductId} ({WorldlineLocaleHelper.GetProductName(payment.PaymentProductId)})");
        if (payment.Amount != null)
            note.AppendLine($"{await _localizationService.GetResourceAsync(LocaleStringKeys.Transaction.Attempted)}: {payment.Amount}");
        if (output?.AcquiredAmount?.Amount != null)
            note.AppendLine($"{await _localizationService.GetResourceAsync(LocaleStringKeys.Transaction.Authorized)}: {output.AcquiredAmount}");
        // This line appears only for captured operations or a captured payment, as decided by
        // GetCapturedAmount.
        if (GetCapturedAmount(payment) is { } captured)
            note.AppendLine($"{await _localizationService.GetResourceAsync(LocaleStringKeys.Transaction.Captured)}: {captured}");
        if (!string.IsNullOrWhiteSpace(payment.MerchantReference))
            note.AppendLine($"{await _localizationService.GetResourceAsync(LocaleStringKeys.Transaction.MerchantReferenceTrunc)}: {payment.MerchantReference}");
        if (!string.IsNullOrWhiteSpace(authorisationCode))
            note.AppendLine($"{await _localizationService.GetResourceAsync(LocaleStringKeys.Transaction.WorldlineAuth)}: {authorisationCode}");
        if (!string.IsNullOrWhiteSpace(cardOutput?.Card?.CardNumber))
            note.AppendLine($"{await _localizationService.GetResourceAsync(LocaleStringKeys.Card.Found)}: {cardOutput.Card.CardNumber}");
        if (!string.IsNullOrWhiteSpace(cardOutput?.Card?.ExpiryDate))
            note.AppendLine($"{await _localizationService.GetResourceAsync(LocaleStringKeys.Card.Expiry)}: {cardOutput.Card.ExpiryDate}");
        if (!string.IsNullOrWhiteSpace(cardOutput?.Card?.CountryCode))
            note.AppendLine($"{await _localizationService.GetResourceAsync(LocaleStringKeys.Card.Country)}: {cardOutput.Card.CountryCode}");
        // A token adds only a marker line; the token value itself is not written to the note.
        if (!string.IsNullOrWhiteSpace(payment.Token))
            note.AppendLine(await _localizationService.GetResourceAsync(LocaleStringKeys.Transaction.RecurringReady));

        // The Authorized label is used again here for the flag, after its earlier use for the
        // acquired amount.
        if (payment.StatusOutput?.IsAuthorized != null)
            note.AppendLine($"{await _localizationService.GetResourceAsync(LocaleStringKeys.Transaction.Authorized)}: {payment.StatusOutput.IsAuthorized}");
        if (payment.StatusOutput?.IsCancellable != null)
            note.AppendLine($"{await _localizationService.GetResourceAsync(LocaleStringKeys.Transaction.Cancellable)}: {payment.StatusOutput.IsCancellable}");
        if (payment.StatusOutput?.IsRefundable != null)
            note.AppendLine($"{await _localizationService.GetResourceAsync(LocaleStringKeys.Transaction.Refundable)}: {payment.StatusOutput.IsRefundable}");
        if (!string.IsNullOrWhiteSpace(payment.StatusOutput?.StatusCodeChangeDateTime))
            note.AppendLine($"{await _localizationService.GetResourceAsync(LocaleStringKeys.Transaction.Changed)}: {payment.StatusOutput.StatusCodeChangeDateTime}");

        // A null error list adds no lines, and null entries are skipped.
        foreach (var err in payment.StatusOutput?.Errors ?? [])
            if (err != null)
                note.AppendLine($"{await _localizationService.GetResourceAsync(LocaleStringKeys.Catalog.Error)}: {err}");

        // Saved as an ordinary note: hidden from the customer and not written to the log.
        await SaveOrderNoteAsync(order, note.ToString(), false, false);
    }

    /// <summary>The amount captured on the payment: its captured operations, else the whole amount of a captured payment.</summary>
    private static WorldlineAmountOfMoney GetCapturedAmount(WorldlinePaymentResponse payment)
    {
        // Sums only the operations with Captured status and an amount: two such operations of 500
        // and 300 give 800, in the first operation's currency.
        var captures = (payment.Operations ?? []).Where(operation => WorldlinePaymentStatus.Is(operation?.Status, WorldlinePaymentStatus.Captured) && operation.AmountOfMoney?.Amount != null).ToList();
        if (captures.Any())
            return new WorldlineAmountOfMoney { Amount = captures.Sum(operation => operation.AmountOfMoney.Amount.Value), CurrencyCode = captures[0].AmountOfMoney.CurrencyCode };

        // Without such operations, the whole payment amount counts only when the payment itself is
        // Captured. Otherwise the method returns null and no captured line is written.
        return WorldlinePaymentStatus.Is(payment.Status, WorldlinePaymentStatus.Captured) ? payment.Amount : null;
    }
}
