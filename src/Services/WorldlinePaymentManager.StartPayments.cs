/*
 * Starts a Worldline payment for a prepared order in one of two ways, and records payment details
 * on the nopCommerce order. CreateStartAsync sends a buyer who entered a card in the hosted
 * tokenization form to a direct payment request, and sends everyone else to a hosted checkout
 * page. Both paths take authorization mode and feedbacks from the same settings, and both return a
 * WorldlinePaymentStart carrying the reference, redirect URL, merchant reference and amount.
 * SavePaymentMethodAsync and SaveTransactionNoteAsync write to the order afterwards, and each
 * skips work that has already been recorded.
 */
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Http.Extensions;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Services;

public partial class WorldlinePaymentManager : IWorldlinePaymentManager
{
    /// <summary>
    /// Starts the payment: a direct card payment when the buyer entered a card (hosted tokenization), otherwise a hosted checkout.
    /// </summary>
    private async Task<WorldlinePaymentStart> CreateStartAsync(WorldlinePaymentSettings settings, WorldlineOrder order,
        string returnUrl, string locale, WorldlineMethodSelection selection, bool recurring, IList<WorldlinePaymentProduct> products)
    {
        // A null selection, or one without a card token, goes to the hosted checkout.
        if (selection?.HasCardToken == true)
            return await StartHostedTokenizationPaymentAsync(settings, order, selection, returnUrl, recurring);

        return await StartIframePaymentAsync(order, settings, returnUrl, locale, recurring, selection, products);
    }

    public async Task<WorldlinePaymentStart> StartIframePaymentAsync(WorldlineOrder order, WorldlinePaymentSettings settings,
        string returnUrl, string locale, bool recurring,
        WorldlineMethodSelection selection, IList<WorldlinePaymentProduct> products)
    {
        // In authorize mode, redirect methods are asked to require approval instead of settling at
        // once.
        var isAuthorize = settings.TransactMode == TransactMode.Authorize;
        // For one-off payments IsRecurring is left null rather than false. A recurring checkout
        // marks the card input as the first payment of a sequence.
        var hostedCheckout = new WorldlineCreateHostedCheckoutRequest
        {
            Order = order,
            Feedbacks = BuildFeedbackConfiguration(settings),
            HostedCheckoutSpecificInput = new WorldlineHostedCheckoutSpecificInput
            {
                ReturnUrl = returnUrl,
                Locale = locale,
                Variant = EmptyToNull(settings.Variant),
                ShowResultPage = false,
                IsRecurring = recurring ? true : null,
                PaymentProductFilters = GetPaymentProductFilters(settings, selection, products)
            },
            CardPaymentMethodSpecificInput = new WorldlineCardPaymentMethodSpecificInput
            {
                AuthorizationMode = GetAuthorizationMode(settings),
                Recurring = recurring
                    ? new WorldlineCardRecurrenceDetails { RecurringPaymentSequenceIndicator = WorldlineCardRecurrenceDetails.First }
                    : null
            },
            MobilePaymentMethodSpecificInput = new WorldlineMobilePaymentMethodSpecificInput
            {
                AuthorizationMode = GetAuthorizationMode(settings)
            },
            RedirectPaymentMethodSpecificInput = new WorldlineRedirectPaymentMethodSpecificInput
            {
                RequiresApproval = isAuthorize
            }
        };

        // A product is pinned only in the HostedCheckout flow; other flows leave the choice to the
        // checkout page.
        var productId = settings.PaymentFlow != Domain.PaymentFlow.HostedCheckout
            ? null
            : selection?.ProductId;

        // A selected id that is not in the product list pins nothing.
        var product = productId.HasValue
            ? products?.FirstOrDefault(p => p?.Id == productId.Value)
            : null;
        // The id goes only into the specific input that matches the product's kind. A product that
        // is neither card, mobile nor redirect is left unpinned.
        if (product is not null)
        {
            if (product.IsCard)
            {
                hostedCheckout.CardPaymentMethodSpecificInput.PaymentProductId = productId;
            }
            else if (product.IsMobile)
            {
                hostedCheckout.MobilePaymentMethodSpecificInput.PaymentProductId = productId;
            }
            else if (string.Equals(product.PaymentMethod, WorldlinePaymentMethodType.Redirect, StringComparison.OrdinalIgnoreCase))
            {
                hostedCheckout.RedirectPaymentMethodSpecificInput.PaymentProductId = productId;
            }
        }

        var response = await _apiClient.CreateHostedCheckoutAsync(hostedCheckout, GetCredentials(settings));

        // Both the checkout id and the URL are required. If either is missing, a
        // WorldlineException with code 0 is raised instead of returning a start without a
        // redirect.
        if (string.IsNullOrWhiteSpace(response?.HostedCheckoutId) || string.IsNullOrWhiteSpace(response.CheckoutUrl))
        {
            throw new WorldlineException(0, "Worldline did not return a checkout URL.");
        }

        // The reference pairs the hosted checkout id with the ReturnMac from the same response.
        return new WorldlinePaymentStart
        {
            Reference = WorldlinePaymentReference.HostedCheckout(response.HostedCheckoutId, response.ReturnMac),
            RedirectUrl = response.CheckoutUrl,
            MerchantReference = order.References?.MerchantReference,
            Amount = order.AmountOfMoney
        };
    }

    public async Task<WorldlinePaymentStart> StartHostedTokenizationPaymentAsync(WorldlinePaymentSettings settings,
        WorldlineOrder order, WorldlineMethodSelection selection, string returnUrl, bool recurring)
    {
        // Any device data already on the customer is replaced with data built from this
        // selection's browser data.
        order.Customer ??= new WorldlineCustomer();
        order.Customer.Device = BuildCustomerDevice(selection.BrowserData);

        // The token id is trimmed before sending. The return URL is set both on the card input and
        // in its 3-D Secure redirection data.
        var request = new WorldlineCreatePaymentRequest
        {
            HostedTokenizationId = selection.HostedTokenizationId.Trim(),
            Order = order,
            Feedbacks = BuildFeedbackConfiguration(settings),
            CardPaymentMethodSpecificInput = new WorldlineCardPaymentMethodSpecificInput
            {
                AuthorizationMode = GetAuthorizationMode(settings),
                ReturnUrl = returnUrl,
                ThreeDSecure = new WorldlineThreeDSecure
                {
                    RedirectionData = new WorldlineRedirectionData
                    {
                        ReturnUrl = returnUrl
                    }
                }
            }
        };

        // A recurring card payment is flagged as recurring, asked to tokenize, and marked as the
        // first payment of its sequence.
        if (recurring)
        {
            request.CardPaymentMethodSpecificInput.IsRecurring = true;
            request.CardPaymentMethodSpecificInput.Tokenize = true;
            request.CardPaymentMethodSpecificInput.Recurring = new WorldlineCardRecurrenceDetails
            {
                RecurringPaymentSequenceIndicator = WorldlineCardRecurrenceDetails.First
            };
        }

        var response = await _apiClient.CreatePaymentAsync(request, GetCredentials(settings), null);

        // Only the payment id is required; RedirectUrl and the ReturnMac are passed on as
        // returned, whether null or not.
        if (string.IsNullOrWhiteSpace(response?.Payment?.Id))
        {
            throw new WorldlineException(0, "Worldline did not return a payment id.");
        }

        return new WorldlinePaymentStart
        {
            Reference = WorldlinePaymentReference.Payment(response.Payment.Id,
                response.MerchantAction?.RedirectData?.ReturnMac),
            RedirectUrl = response.RedirectUrl,
            Payment = response.Payment,
            MerchantReference = order.References?.MerchantReference,
            Amount = order.AmountOfMoney
        };
    }

    public async Task SavePaymentMethodAsync(Order order, string method)
    {
        // A blank method name leaves the order untouched.
        if (string.IsNullOrWhiteSpace(method))
        {
            return;
        }

        var customValues = new CustomValues();
        customValues.FillByXml(order.CustomValuesXml, false);
        // The custom-value key is a localized resource, with a fixed fallback key when the
        // resource is blank.
        var customname = await _localizationService.GetResourceAsync("Nop.Plugin.Payments.Worldline.Order.PaymentMethod.Description");
        if (string.IsNullOrWhiteSpace(customname))
        {
            customname = "Worldline Description";
        }

        // An existing entry under the key is never overwritten. Values parsed from the passed
        // order are written onto a freshly loaded copy before saving.
        if (!customValues.Any(c => c.Key.Equals(customname)))
        {
            customValues[customname] = method;
            order = await _orderService.GetOrderByIdAsync(order.Id);
            order.CustomValuesXml = customValues.SerializeToXml();
            await _orderService.UpdateOrderAsync(order);
        }
    }

    public async Task SaveTransactionNoteAsync(Order order, WorldlinePaymentResponse payment, string paymentId)
    {
        // A note that already contains "[Worldline " followed by this id counts as a record of the
        // transaction, so repeated calls for one payment add a single note.
        var marker = "[Worldline " + paymentId;
        var notes = await _orderService.GetOrderNotesByOrderIdAsync(order.Id);
        if (notes.Any(note => note.Note?.Contains(marker, StringComparison.Ordinal) == true))
        {
            return;
        }

        // Saved as an error note, which SaveOrderNoteAsync also writes to the log.
        await SaveOrderNoteAsync(order,
            $"{marker} amount={payment.Amount} status={payment.Status} reference={order.AuthorizationTransactionId}",
            true, false);
    }
}
