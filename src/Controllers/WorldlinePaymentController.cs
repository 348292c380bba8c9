/*
 * Runs the store's Worldline payments through three entry points that share state. For an order
 * that already exists, RedirectHandler creates or resumes a payment and saves its reference on the
 * order. For a cart that has no order yet, StartPayment creates the payment under a new order guid
 * and saves "guid|reference" on the customer. ReturnHandler and Webhook then look the payment up
 * and check that it belongs to that guid. They either sync an existing order through
 * CheckPaymentAsync or place the order from the cart with GetOrCreateOrderAsync, which re-reads
 * the order under a per-guid lock before placing it.
 */
using System.IO;
using System.Net;
using System.Text;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;
using MelveVo.Plugin.Payments.WorldlinePayment.Helpers;
using MelveVo.Plugin.Payments.WorldlinePayment.Models;
using MelveVo.Plugin.Payments.WorldlinePayment.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Core.Http.Extensions;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Controllers;

public class WorldlinePaymentController : BasePaymentController
{
    /// <summary>
    /// 1,048,576 bytes. The whole body is read first; a body that is empty or larger than this is
    /// answered with 200 and not processed.
    /// </summary>
    private const int MaxWebhookBodySize = 1024 * 1024;

    private readonly IWorldlinePaymentManager _worldlinePaymentManager;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IOrderService _orderService;
    private readonly ICustomerService _customerService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _nopLogger;
    private readonly WorldlinePaymentSettings _worldlinePaymentSettings;
    /// <summary>
    /// Copied once from the settings when the controller is built. It gates the ZENDATRALogger
    /// output, the ClientLog endpoint and the exception text that GetFailureDetailAsync adds to
    /// customer messages.
    /// </summary>
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;

    public WorldlinePaymentController(IWorldlinePaymentManager worldlinePaymentManager,
        IPaymentPluginManager paymentPluginManager,
        IOrderProcessingService orderProcessingService,
        IOrderTotalCalculationService orderTotalCalculationService,
        IGenericAttributeService genericAttributeService,
        IShoppingCartService shoppingCartService,
        IOrderService orderService,
        ICustomerService customerService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IWorkContext workContext,
        IStoreContext storeContext,
        IWebHelper webHelper,
        ILogger logger,
        WorldlinePaymentSettings worldlinePaymentSettings,
        ZENDATRALogger zendatraLogger)
    {
        _worldlinePaymentManager = worldlinePaymentManager;
        _paymentPluginManager = paymentPluginManager;
        _orderProcessingService = orderProcessingService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _genericAttributeService = genericAttributeService;
        _shoppingCartService = shoppingCartService;
        _orderService = orderService;
        _customerService = customerService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _workContext = workContext;
        _storeContext = storeContext;
        _webHelper = webHelper;
        _nopLogger = logger;
        _worldlinePaymentSettings = worldlinePaymentSettings;
        _showDebugInfo = worldlinePaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    #region Helpers

    /// <summary>
    /// Returns the message shown to the customer for a payment that was cancelled, declined
    /// or not completed.
    /// </summary>
    private async Task<string> GetPaymentFailureMessageAsync(WorldlinePaymentResponse payment, bool cancelled = false)
    {
        // The checks run in priority order. An explicit cancelled flag or a Cancelled status gives
        // the cancelled text. Otherwise a failed payment gives the declined text. Anything else,
        // such as a payment still waiting, gives the pending text.
        var status = WorldlinePaymentStatus.Normalize(payment?.Status);

        if (cancelled || status == WorldlinePaymentStatus.Cancelled)
            return await _localizationService.GetResourceAsync(ResourceKeys.PaymentCancelledMessage);

        if (WorldlinePaymentStatus.IsFailure(payment))
            return await _localizationService.GetResourceAsync(ResourceKeys.AuthorizationDeclinedMessage);

        return await _localizationService.GetResourceAsync(ResourceKeys.FinishingOrderPaymentPendingMessage);
    }

    /// <summary>
    /// Auxiliary log of a specific message to the message log. For testing purposes
    /// </summary>
    /// <param name="message">Message</param>
    private async Task LogAsync(string message)
    {
        // Does nothing unless debug info is enabled and a logger was injected. The callers' own
        // _showDebugInfo checks only avoid building the message string.
        if (!_showDebugInfo || _zendatraLogger == null)
            return;

        await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// The plugin counts as active only when the system name loads a WorldlinePaymentProcessor and
    /// the plugin manager reports it active. Any other loaded type gives false.
    /// </summary>
    private async Task<bool> IsPluginActiveAsync()

    {
        return (await _paymentPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName) is
                   WorldlinePaymentProcessor paymentMethod) &&
               _paymentPluginManager.IsPluginActive(paymentMethod);
    }

    private async Task<IActionResult> ShowWarningAsync(string warning, string returnUrl = null, string returnText = null)
    {
        // The optional return url and text become the link on the shared error view. Callers pass
        // null for them when the viewer must not be sent on to checkout or to an order.
        var model = new ErrorMessageModel
        {
            ReturnUrl = returnUrl,
            ReturnText = returnText
        };
        model.Warnings.Add(warning);
        return View(await ResolveViewPathHelper.GetViewPathAsync("Error.cshtml"), model);
    }

    private async Task<IActionResult> ShowWarningsAsync(IList<string> warnings, string returnUrl = null,
        string returnText = null)
    {
        var model = new ErrorMessageModel
        {
            ReturnUrl = returnUrl,
            ReturnText = returnText
        };

        foreach (var warning in warnings)
            model.Warnings.Add(warning);

        return View(await ResolveViewPathHelper.GetViewPathAsync("Error.cshtml"),
            model);
    }

    /// <summary>
    /// The localized warning is added as is, while the optional detail, which carries exception
    /// text, is HTML-encoded first. A blank detail adds nothing, so the list then holds one entry.
    /// </summary>
    private static IList<string> BuildFailureWarnings(string warning, string detail)
    {
        var warnings = new List<string> { warning };
        if (!string.IsNullOrWhiteSpace(detail))
            warnings.Add(WebUtility.HtmlEncode(detail));

        return warnings;
    }

    /// <summary>
    /// AJAX callers of StartPayment receive {redirectUrl} as JSON and navigate themselves, instead
    /// of following an HTTP redirect.
    /// </summary>
    private IActionResult RedirectJson(string redirectUrl)
    {
        return Json(new { redirectUrl = redirectUrl });
    }

    private string GetScheme()
    {
        return _webHelper.GetCurrentRequestProtocol();
    }

    /// <summary>
    /// Passing the request protocol makes the route absolute, which suits its use as the return url
    /// handed to the payment service in both CreatePayment calls. The url embeds both guids that
    /// ReturnHandler later receives.
    /// </summary>
    private string GetReturnUrl(Guid customerGuid, Guid orderGuid)
    {
        return Url.RouteUrl(WorldlineDefaults.ReturnHandlerRoute,
            new
            {
                customerGuid = customerGuid,
                orderGuid = orderGuid
            }, GetScheme());
    }

    /// <summary>
    /// Relative url of RedirectHandler for the order, used as the "back to order" link from which a
    /// pending payment can be retried.
    /// </summary>
    private string GetRedirectUrl(int orderId)
    {
        return Url.RouteUrl(WorldlineDefaults.RedirectHandlerRoute,
            new
            {
                orderId = orderId
            });
    }

    /// <summary>
    /// Reads and consumes the card token and the browser data kept in the session.
    /// </summary>
    private async Task<(string TokenizationId, string BrowserData)> ReadClientDataAsync()
    {
        // Without a session both values are null, so the payment is created without a card token
        // or browser data.
        var session = HttpContext?.Session;
        if (session == null)
            return (null, null);

        string tokenizationId = null;
        string browserData = null;

        try
        {
            // Both values are removed right after reading, so each one reaches at most one payment
            // request.
            tokenizationId = await session.GetAsync<string>(WorldlineDefaults.CardTokenSessionKey);
            browserData = await session.GetAsync<string>(WorldlineDefaults.BrowserDataSessionKey);

            //consume them right away so a value can never end up on a later order
            await session.RemoveAsync(WorldlineDefaults.CardTokenSessionKey);
            await session.RemoveAsync(WorldlineDefaults.BrowserDataSessionKey);
        }
        catch
        {
            // On any session error only the token is reset; the browser data keeps whatever was
            // read before the error.
            tokenizationId = null;
        }

        // Blank strings are returned as null, so callers see either a usable value or nothing.
        return (string.IsNullOrWhiteSpace(tokenizationId) ? null : tokenizationId,
            string.IsNullOrWhiteSpace(browserData) ? null : browserData);
    }

    /// <summary>
    /// Identifies the customer of the return url. The current customer is used when it is the
    /// one of the guid (or when the guid is unknown), otherwise the customer of the guid is
    /// returned and flagged as different.
    /// </summary>
    private async Task<(Customer Customer, bool DifferentCustomer)> GetReturnCustomerAsync(Guid customerGuid)
    {
        // The flag marks a return in another customer's browser. Callers then withhold links into
        // that customer's checkout or order and show a neutral message instead.
        var currentCustomer = await _workContext.GetCurrentCustomerAsync();

        // The usual case: the customer who started the payment is back in the same session.
        if (currentCustomer != null && currentCustomer.CustomerGuid == customerGuid)
            return (currentCustomer, false);

        var returnedCustomer = await _customerService.GetCustomerByGuidAsync(customerGuid);

        // An unknown guid falls back to the current customer without the flag. The returned
        // customer is null only when there is no current customer either.
        if (returnedCustomer == null)
            return (currentCustomer, false);

        if (_showDebugInfo)
            await LogAsync(
                $"Return handler: the current customer {currentCustomer?.Id} is not the customer of the payment {returnedCustomer.Id}");

        return (returnedCustomer, true);
    }

    /// <summary>
    /// Returns the payment reference saved on the customer for the order guid, if any.
    /// </summary>
    private async Task<WorldlinePaymentReference> GetReturnReferenceAsync(Customer customer, Store store, Guid orderGuid)
    {
        // The attribute is kept per customer and store and holds "orderGuid|serialized reference",
        // written by SetOrderReferenceAsync.
        var value = await _genericAttributeService.GetAttributeAsync<string>(customer,
            WorldlineDefaults.PaymentIdAttribute, store.Id);

        if (string.IsNullOrWhiteSpace(value))
            return null;

        // A missing separator (-1) or one at position 0 (nothing before it) makes the value
        // unusable, so null is returned.
        var separatorIndex = value.IndexOf('|');
        if (separatorIndex <= 0)
            return null;

        // A different saved guid means a later StartPayment replaced the reference. For example, a
        // return for guid A after a retry saved guid B gets null here.
        if (!Guid.TryParse(value.Substring(0, separatorIndex), out var savedOrderGuid) || savedOrderGuid != orderGuid)
            return null;

        return WorldlinePaymentReference.Parse(value.Substring(separatorIndex + 1));
    }

    /// <summary>
    /// Saves (or clears, when empty) the payment reference of the order guid on the customer.
    /// </summary>
    private async Task SetOrderReferenceAsync(Customer customer, Store store, Guid orderGuid,
        WorldlinePaymentReference reference)
    {
        // There is one slot per customer and store, so each save replaces the previous attempt's
        // reference. A null or empty reference saves a null value.
        await _genericAttributeService.SaveAttributeAsync(customer, WorldlineDefaults.PaymentIdAttribute,
            reference != null && !reference.IsEmpty ? $"{orderGuid}|{reference.Serialize()}" : null,
            store.Id);
    }

    /// <summary>
    /// The payment reference carried by the query string of the return url.
    /// </summary>
    private WorldlinePaymentReference GetReturnReference()
    {
        // The MAC is read once and attached to whichever identifier is present. A hosted checkout
        // id wins over a payment id when both are in the query, and with neither the result is
        // null.
        var returnMac = Request.Query[WorldlineDefaults.ReturnMacParameter].ToString();

        var hostedCheckoutId = Request.Query[WorldlineDefaults.HostedCheckoutIdParameter].ToString();
        if (!string.IsNullOrWhiteSpace(hostedCheckoutId))
            return WorldlinePaymentReference.HostedCheckout(hostedCheckoutId, returnMac);

        var paymentId = Request.Query[WorldlineDefaults.PaymentIdParameter].ToString();
        if (!string.IsNullOrWhiteSpace(paymentId))
            return WorldlinePaymentReference.Payment(paymentId, returnMac);

        return null;
    }

    #endregion

    /// <summary>
    /// Returns the order of the guid, placing it from the customer's cart when it does not exist yet.
    /// </summary>
    private async Task<(Order Order, IList<string> Warnings)> GetOrCreateOrderAsync(Customer customer, Store store,
        Guid orderGuid, WorldlinePaymentResponse payment)
    {
        // Warnings collected along the way are returned to the caller and, on a placement failure,
        // written to the error log.
        var warnings = new List<string>();

        //the customer's return and a webhook may reach this point at the same time for one
        //confirmed payment, so only one order may ever be placed for it
        using (var orderLock = await WorldlineOrderLock.LockAsync(orderGuid, 30000))
        {
            // The order is read again inside the lock, so a request that waited for the lock finds
            // the order placed by the one that held it and returns it without placing another.
            Order order = await _orderService.GetOrderByGuidAsync(orderGuid);

            //another request already placed this very order
            if (order != null)
                return (order, warnings);

            // The order is built from the customer's current cart. If the cart was emptied after
            // the payment was taken, no order is placed and a warning explains why.
            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart,
                store.Id);

            if (!cart.Any())
            {
                warnings.Add(await _localizationService.GetResourceAsync(ResourceKeys.AuthorizationFailedNoCartMessage));

                return (null, warnings);
            }

            // Only the total is used, as a check that the cart can be priced. A null total stops
            // placement.
            var (cartTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);

            if (!cartTotal.HasValue)
            {
                warnings.Add(await _localizationService.GetResourceAsync(ResourceKeys.AuthorizationFailedNoOrderAmountMessage));

                return (null, warnings);
            }

            try
            {
                // The customer's selected payment method is set to this plugin for the store
                // before placing, together with a request that names the same plugin and the fixed
                // order guid.
                await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute,
                    PluginLog.SystemName, store.Id);

                var processPaymentRequest = new ProcessPaymentRequest
                {
                    StoreId = store.Id,
                    CustomerId = customer.Id,
                    PaymentMethodSystemName = PluginLog.SystemName,
                    OrderGuid = orderGuid
                };

                if (HttpContext?.Session != null)
                    await HttpContext.Session.SetAsync(WorldlineDefaults.SessionToken, orderGuid);

                // PlaceOrderAsync receives the guid the payment carries, so the placed order can
                // later be found by GetOrderByGuidAsync from the payment's metadata.
                var placeOrderResult = await _orderProcessingService.PlaceOrderAsync(processPaymentRequest);

                if (placeOrderResult.Success)
                {
                    // On success the pending process-payment request is reset. The customer's
                    // saved reference is cleared because from now on the placed order is looked up
                    // by its guid.
                    await _orderProcessingService.SetProcessPaymentRequestAsync(null);
                    await SetOrderReferenceAsync(customer, store, orderGuid, null);

                    if (_showDebugInfo)
                        await LogAsync(
                            $"Order placed: {placeOrderResult.PlacedOrder.Id}, number {placeOrderResult.PlacedOrder.CustomOrderNumber}, guid {orderGuid}, total {placeOrderResult.PlacedOrder.OrderTotal}");

                    return (placeOrderResult.PlacedOrder, warnings);
                }

                // A failed placement returns the generic message first, then each error reported
                // by PlaceOrderAsync.
                warnings.Add(await _localizationService.GetResourceAsync(ResourceKeys.AuthorizationFailedAfterPaymentMessage));

                warnings.AddRange(placeOrderResult.Errors);
            }
            catch (Exception exc)
            {
                // When an exception is thrown, the inner exception's message is preferred over the
                // outer one.
                warnings.Add(string.Format(await _localizationService.GetResourceAsync(ResourceKeys.AuthorizationFailedAfterPaymentAddingDetailMessage),
                    exc.InnerException != null ? exc.InnerException.Message : exc.Message));
            }
        }

        // Reached only when placement failed or threw. The early returns for an empty cart or a
        // missing total are not written to the error log.
        var error = new StringBuilder();
        error.AppendLine(
            $"Worldline payment: there was an error processing the Payment after payment confirmation. Payment {payment?.Id}, amount {payment?.Amount}, status {payment?.Status}, customer {customer.Id}, guid {orderGuid}");

        foreach (var warning in warnings)
            error.AppendLine($"* {warning}");

        await _nopLogger.ErrorAsync(error.ToString());

        await LogAsync(error.ToString());

        return (null, warnings);
    }

    /// <summary>
    /// Builds the hosted card form url from the cart's available products, keeping only card
    /// products that have an id. It returns null when there are none or when any step throws; the
    /// error is logged as a warning.
    /// </summary>
    private async Task<string> GetHostedTokenizationUrlAsync(WorldlinePaymentSettings settings,
        IList<ShoppingCartItem> cart, Customer customer)
    {
        try
        {
            var products = await _worldlinePaymentManager.GetAvailableProductsForCartAsync(settings, cart, customer);

            var cardProductIds = products
                .Where(product => product?.Id != null && product.IsCard)
                .Select(product => product.Id.Value)
                .ToList();

            if (!cardProductIds.Any())
                return null;

            var language = await _workContext.GetWorkingLanguageAsync();

            // The working language's culture is mapped to a payment locale, so the card form is
            // shown in the customer's language.
            var tokenization = await _worldlinePaymentManager.CreateHostedTokenizationAsync(settings,
                WorldlineLocaleHelper.Map(language?.LanguageCulture),
                cardProductIds);

            return tokenization?.TokenizationUrl;
        }
        catch (Exception exc)
        {
            await _nopLogger.WarningAsync("WorldlinePayment: unable to load hosted tokenization for order cart: " + exc.Message, exc);

            return null;
        }
    }

    /// <summary>
    /// The exception text reaches the customer only in debug mode; otherwise callers get null and
    /// BuildFailureWarnings adds no detail line.
    /// </summary>
    private async Task<string> GetFailureDetailAsync(WorldlineException exc)
    {
        if (!_showDebugInfo || exc == null)
            return null;

        return string.Format(await _localizationService.GetResourceAsync(ResourceKeys.ErrorWhileProcessingReasonMessage), exc.Message);
    }

    #region HTTP methods

    /// <summary>
    /// Pays an existing order that is still Pending. It resumes a payment that is already in
    /// progress, sends the customer back to an unfinished hosted checkout, or creates a new payment
    /// and redirects to the payment page or to the result.
    /// </summary>
    public async Task<IActionResult> RedirectHandler(int orderId)
    {
        if (!await IsPluginActiveAsync())
            throw new NopException($"{PluginLog.SystemName} is not loaded");

        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();

        var order = await _orderService.GetOrderByIdAsync(orderId);

        // A missing or deleted order and another customer's order all give the same Challenge, so
        // the response does not reveal whether the id exists.
        if (order == null || order.Deleted || order.CustomerId != customer.Id)
            return Challenge();

        if (_showDebugInfo)
            await LogAsync(
                $"Redirect handler: order: {order.Id}, payment status {order.PaymentStatus}, authorization transaction '{order.AuthorizationTransactionId}'");

        var title = await _localizationService.GetResourceAsync(ResourceKeys.AuthorizationFailedErrorMessage);
        var backToOrder = await _localizationService.GetResourceAsync(ResourceKeys.BackToDetailsMessage);

        // Only Pending orders can be paid here. Any other status shows the order number and
        // status, with a link back to the order.
        if (order.PaymentStatus != PaymentStatus.Pending)
        {
            title = await _localizationService.GetResourceAsync(ResourceKeys.OrderAlreadyFinishedMessage);

            return await ShowWarningAsync(string.Format(title,
                order.CustomOrderNumber,
                order.PaymentStatus), GetRedirectUrl(order.Id), backToOrder);
        }

        try
        {
            // Loads the credentials of the order's store, which may differ from the current store,
            // before any call to the payment service.
            await _worldlinePaymentManager.LoadSettingsAsync(order.StoreId);

            // The method comes from the order. The card token and browser data come from the
            // session and are consumed, so a reload does not reuse them.
            var selection = _worldlinePaymentManager.GetSelectionFromOrder(order);
            (selection.HostedTokenizationId, selection.BrowserData) = await ReadClientDataAsync();

            // A reference saved earlier is checked first, so retrying does not create a second
            // payment when the first is still usable.
            var existing = await _worldlinePaymentManager.GetOrderReferenceAsync(order);

            if (existing != null)
            {
                WorldlinePaymentResponse payment = null;
                var cancelled = false;
                var found = true;

                try
                {
                    (payment, cancelled) = await _worldlinePaymentManager.GetPaymentByReferenceAsync(existing,
                        order.StoreId);
                }
                catch (WorldlineException ex) when (ex.IsNotFound)
                {
                    // The service does not know the saved reference; the code falls through and
                    // creates a new payment.
                    found = false;
                }

                //a payment already in flight is resumed instead of being started again
                if (payment != null && WorldlinePaymentStatus.IsStarted(payment))
                {
                    // A started payment is synced to the order and the customer goes to the result
                    // page; no new payment is made.
                    await _worldlinePaymentManager.CheckPaymentAsync(payment, order);

                    return RedirectToRoute(WorldlineDefaults.ProcessPaymentResult,
                        new { orderId = order.Id });
                }

                //interrupted hosted checkout with no details chosen: take the customer back to it
                if (found && payment == null && !cancelled && existing.IsHostedCheckout &&
                    !string.IsNullOrWhiteSpace(existing.RedirectUrl) && !selection.HasMethod)
                    return Redirect(existing.RedirectUrl);
            }

            // The return url is built from the customer and order guids, so ReturnHandler can find
            // this order when the customer comes back.
            var start = await _worldlinePaymentManager.CreatePaymentForOrderAsync(order, customer, store,
                GetReturnUrl(customer.CustomerGuid, order.OrderGuid), selection);

            // The payment page url is stored on the reference, so a later visit can send the
            // customer back to an unfinished hosted checkout through the resume branch above.
            start.Reference.RedirectUrl = start.RedirectUrl;
            await _worldlinePaymentManager.SaveOrderReferenceAsync(order, start.Reference);

            // The order is read again after the reference was saved, and the authorization fields
            // are then set and written on that copy.
            order = await _orderService.GetOrderByIdAsync(order.Id);

            if (start.Payment != null)
            {
                // A direct payment is recorded at once as the authorization transaction, with its
                // normalized status as the result. A hosted checkout has no payment yet and leaves
                // these fields unchanged.
                order.AuthorizationTransactionId = _worldlinePaymentManager.GetPaymentId(start.Payment.Id);
                order.AuthorizationTransactionResult = WorldlinePaymentStatus.Normalize(start.Payment.Status);
                await _orderService.UpdateOrderAsync(order);
            }

            // The note names the hosted checkout or the payment, with amount and merchant
            // reference, so the order history shows which attempt was created.
            await _worldlinePaymentManager.SaveOrderNoteAsync(order,
                start.Payment == null
                    ? $"Hosted checkout {start.Reference.Id} created for {start.Amount} (merchant reference: {start.MerchantReference})."
                    : $"Payment {start.Payment.Id} created for {start.Amount} (merchant reference: {start.MerchantReference}). Result: '{start.Payment.Status}'.");

            if (_showDebugInfo)
                await LogAsync(
                    $"Payment request: order {order.Id}, reference {start.Reference}, {start.Status}, redirect {start.RedirectUrl}");

            // Without a redirect the outcome is already known: it is synced to the order, then a
            // started payment goes to the result page and any other status shows a failure message
            // with a retry link to this page.
            if (!start.HasRedirect)
            {
                await _worldlinePaymentManager.CheckPaymentAsync(start.Payment, order);

                if (WorldlinePaymentStatus.IsStarted(start.Payment))
                    return RedirectToRoute(WorldlineDefaults.ProcessPaymentResult,
                        new { orderId = order.Id });

                var warning = await GetPaymentFailureMessageAsync(start.Payment);

                return await ShowWarningAsync(warning, GetRedirectUrl(order.Id), backToOrder);
            }

            return Redirect(start.RedirectUrl);
        }
        catch (WorldlineException ex) when (ex.DeclinedPayment != null)
        {
            // A declined payment is logged as a warning, not an error. The order note records the
            // payment id and status from the exception.
            await _nopLogger.WarningAsync($"WorldlinePayment: payment declined for order {order.Id}: {ex.Message}", ex);

            await _worldlinePaymentManager.SaveOrderNoteAsync(order, $"Payment {ex.DeclinedPayment.Id} rejected (result '{ex.DeclinedPayment.Status}'). {ex.Message}");

            var warning = await GetPaymentFailureMessageAsync(ex.DeclinedPayment);

            return await ShowWarningAsync(warning, GetRedirectUrl(order.Id), backToOrder);
        }
        catch (WorldlineException ex)
        {
            // Other payment service errors show the generic fatal message. The exception text is
            // added only in debug mode.
            await _nopLogger.ErrorAsync($"WorldlinePayment: error creating the payment for order {order.Id}: {ex.Message}", ex);

            await _worldlinePaymentManager.SaveOrderNoteAsync(order, $"Error creating the payment: {ex.Message}");

            var warning = await _localizationService.GetResourceAsync(ResourceKeys.FatalErrorMessage);
            var detail = await GetFailureDetailAsync(ex);

            return await ShowWarningsAsync(BuildFailureWarnings(warning, detail),
                GetRedirectUrl(order.Id), backToOrder);
        }
        catch (Exception exc)
        {
            // Any other exception fills the declined-authorization text with the exception
            // message.
            await _nopLogger.ErrorAsync($"WorldlinePayment: error creating the payment for order {order.Id}: {exc.Message}", exc);

            var warning = await _localizationService.GetResourceAsync(ResourceKeys.TheAuthorizationHasNotBeenApprovedAndhasbeenDeclinedMessage);

            return await ShowWarningAsync(string.Format(warning, exc.Message), GetRedirectUrl(order.Id), backToOrder);
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Starts payment of the cart before an order exists, in the AfterPayment create-order mode
    /// only. A POST is treated as an AJAX call and answered with JSON; any other method gets
    /// redirects and error views.
    /// </summary>
    public async Task<IActionResult> StartPayment(string method, string cardToken, string browserData)
    {
        if (!await IsPluginActiveAsync())
            throw new NopException("Worldline Payment plugin is not loaded");

        var isAjax = HttpMethods.IsPost(Request.Method);

        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        var settings = await _worldlinePaymentManager.LoadSettingsAsync(store.Id);

        var backToCheckout = Url.RouteUrl(NopRouteNames.Standard.CheckoutPaymentMethod);
        var backToCheckoutText = await _localizationService.GetResourceAsync(ResourceKeys.ReturnToCheckoutMessage);

        // In any other mode orders are created first and paid through RedirectHandler, so the
        // customer is sent back to the cart.
        if (settings.CreateOrderMode != CreateOrderMode.AfterPayment)
        {
            return isAjax
                ? RedirectJson(Url.RouteUrl(NopRouteNames.Standard.CheckoutCart))
                : RedirectToRoute(NopRouteNames.Standard.CheckoutCart);
        }

        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart,
            store.Id);

        if (!cart.Any())
        {
            return isAjax
                ? RedirectJson(Url.RouteUrl(NopRouteNames.Standard.CheckoutCart))
                : RedirectToRoute(NopRouteNames.Standard.CheckoutCart);
        }

        // A billing address is required before any payment is created. Without one the customer
        // gets an error and no payment request is made.
        var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);

        if (billingAddress == null)
        {
            var message = await _localizationService.GetResourceAsync(ResourceKeys.BillingAddressNotSetMessage);

            return isAjax
                ? ErrorJson(message)
                : await ShowWarningAsync(message, backToCheckout, backToCheckoutText);
        }

        var selection = new WorldlineMethodSelection
        {
            Method = method,
            HostedTokenizationId = cardToken,
            BrowserData = browserData
        };

        // Shared failure reply. Browser requests get the error view with a link back to checkout.
        // AJAX requests get the message with the detail appended, and, when a card token was
        // submitted, a new hosted tokenization url, or null when none can be built.
        async Task<IActionResult> ShowFailureAsync(string message, string detail = null)
        {
            if (!isAjax)
                return await ShowWarningsAsync(BuildFailureWarnings(message, detail), backToCheckout, backToCheckoutText);

            if (!string.IsNullOrWhiteSpace(detail))
                message += " " + detail;

            if (!selection.HasCardToken)
                return ErrorJson(message);

            var hostedTokenizationUrl = await GetHostedTokenizationUrlAsync(settings, cart, customer);

            return Json(new { error = message, hostedTokenizationUrl = hostedTokenizationUrl });
        }

        // In the direct checkout flow an AJAX request must name a payment method. Without one it
        // fails before any payment is created.
        if (settings.PaymentFlow == PaymentFlow.DirectCheckout && !selection.HasMethod && isAjax)
        {
            var message = await _localizationService.GetResourceAsync(ResourceKeys.NoPaymentMethodUserMessage);

            return ErrorJson(message);
        }

        try
        {
            // Each attempt gets a new guid. The payment, the return url and the saved reference
            // all use it, and it becomes the order's guid if the order is placed later.
            var orderGuid = Guid.NewGuid();
            var returnUrl = GetReturnUrl(customer.CustomerGuid, orderGuid);

            var start = await _worldlinePaymentManager.CreatePaymentForCartAsync(cart, customer, store, orderGuid,
                returnUrl, selection);

            // Replaces the reference of any earlier attempt. A return from an older attempt then
            // finds no stored reference and must rely on the reference in the query and the guid
            // carried by the payment.
            await SetOrderReferenceAsync(customer, store, orderGuid, start.Reference);

            // The plugin is recorded as the customer's selected payment method for this store.
            await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute,
                PluginLog.SystemName, store.Id);

            if (_showDebugInfo)
                await LogAsync(
                    $"Client payment request: customer {customer.Id}, guid {orderGuid}, method {method}, token {(selection.HasCardToken ? "yes" : "no")}, reference {start.Reference}, {start.Status}, redirect {start.RedirectUrl}");

            // Without a redirect the payment finished on the server. A started payment is sent
            // straight to the return url, and ReturnHandler places the order exactly as it does
            // after a hosted page.
            if (!start.HasRedirect)
            {
                if (!WorldlinePaymentStatus.IsStarted(start.Payment))
                {
                    var warning = await GetPaymentFailureMessageAsync(start.Payment);

                    return await ShowFailureAsync(warning);
                }

                return isAjax ? RedirectJson(returnUrl) : Redirect(returnUrl);
            }

            return isAjax ? RedirectJson(start.RedirectUrl) : Redirect(start.RedirectUrl);
        }
        catch (WorldlineException ex) when (ex.DeclinedPayment != null)
        {
            await _nopLogger.WarningAsync($"WorldlinePayment: payment {ex.DeclinedPayment.Id} declined for customer {customer.Id}: {ex.Message}", ex);

            var warning = await GetPaymentFailureMessageAsync(ex.DeclinedPayment);

            return await ShowFailureAsync(warning);
        }
        catch (WorldlineException ex)
        {
            await _nopLogger.ErrorAsync($"WorldlinePayment: error creating the payment for customer {customer.Id}: {ex.Message}", ex);

            var warning = await _localizationService.GetResourceAsync(ResourceKeys.AuthorizationFailedAfterPaymentMessage);

            return await ShowFailureAsync(warning, await GetFailureDetailAsync(ex));
        }
        catch (Exception exc)
        {
            await _nopLogger.ErrorAsync($"WorldlinePayment: error creating the payment for customer {customer.Id}: {exc.Message}", exc);

            var message = await _localizationService.GetResourceAsync(ResourceKeys.FatalErrorMessage);

            return await ShowFailureAsync(string.Format(message, exc.Message));
        }
    }

    /// <summary>
    /// Receives a message sent by the payment UI when <c>ShowDebugInfo</c> is enabled, so the steps
    /// taken in the browser can be followed in the system log.
    /// </summary>
    public async Task<IActionResult> ClientLog(string message)
    {
        // Answers {logged:false} and writes nothing unless debug info is enabled and the message
        // is not blank.
        if (!_showDebugInfo || string.IsNullOrWhiteSpace(message))
            return Json(new { logged = false });

        //keep the log to a single line so a payload can not be used to forge extra entries
        message = message.Trim()
            .Replace("\r", " ")
            .Replace("\n", " ");

        // The message is cut to ClientLogMaxLength characters after trimming and line-break
        // replacement, so the limit counts the final text.
        if (message.Length > WorldlineDefaults.ClientLogMaxLength)
            message = message.Substring(0, WorldlineDefaults.ClientLogMaxLength);

        var customer = await _workContext.GetCurrentCustomerAsync();

        await LogAsync($"Client (customer {customer?.Id}): {message}");

        return Json(new { logged = true });
    }

    /// <summary>
    /// Url to which Worldline returns the customer after a hosted payment or payment
    /// details, carrying the guid of the customer and of the order or generated cart.
    /// </summary>
    public async Task<IActionResult> ReturnHandler(Guid customerGuid, Guid orderGuid)
    {
        // Runs after the payment page returns the customer. It works out which customer, order and
        // reference the return belongs to, fetches the payment, and either syncs an existing order
        // or places the order for a cart payment.
        if (!await IsPluginActiveAsync())
            throw new NopException("Worldline Payment plugin is not loaded");

        var store = await _storeContext.GetCurrentStoreAsync();

        var (customer, differentCustomer) = await GetReturnCustomerAsync(customerGuid);

        // Null only when there is no current customer and the guid names no customer.
        if (customer == null)
        {
            var message = await _localizationService.GetResourceAsync(ResourceKeys.CustomerNotFoundMessage);

            return await ShowWarningAsync(string.Format(message, customerGuid));
        }

        var order = await _orderService.GetOrderByGuidAsync(orderGuid);

        // An order that already exists must belong to the resolved customer; otherwise the request
        // is challenged.
        if (order != null && order.CustomerId != customer.Id)
            return Challenge();

        var backToOrder = await _localizationService.GetResourceAsync(ResourceKeys.BackToDetailsMessage);
        var backToCart = await _localizationService.GetResourceAsync(ResourceKeys.BackToCartMessage);
        var backToCheckout = Url.RouteUrl(NopRouteNames.Standard.CheckoutPaymentMethod);
        var backToCheckoutText = await _localizationService.GetResourceAsync(ResourceKeys.ReturnToCheckoutMessage);

        // The stored reference comes from the order once it exists, and before that from the
        // customer attribute saved by StartPayment.
        var stored = order != null
            ? await _worldlinePaymentManager.GetOrderReferenceAsync(order)
            : await GetReturnReferenceAsync(customer, store, orderGuid);

        // The reference in the query wins. The stored one is used when the return url carries no
        // identifier.
        var reference = GetReturnReference() ?? stored;

        if (_showDebugInfo)
            await LogAsync(
                $"Return handler: customer guid {customerGuid}, order guid {orderGuid}, different customer {differentCustomer}, order {order?.Id}, returned {reference}, stored {stored}");

        // With no order, nothing can be checked and the customer is sent back to the cart.
        if (reference == null)
        {
            //neither a returned nor a stored reference is known
            if (order != null)
                return RedirectToRoute(WorldlineDefaults.ProcessPaymentResult, new { orderId = order.Id });

            var warning = await _localizationService.GetResourceAsync(ResourceKeys.FatalErrorMessage);

            return await ShowWarningAsync(warning, Url.RouteUrl(NopRouteNames.Standard.CheckoutCart),
                backToCart);
        }

        var knownReference = reference.Matches(stored);

        // Stops only when both the stored and the returned reference carry a MAC and the two
        // differ. The payment is not fetched and no link is offered.
        if (knownReference && !string.IsNullOrWhiteSpace(stored.ReturnMac) &&
            !string.IsNullOrWhiteSpace(reference.ReturnMac) &&
            !string.Equals(stored.ReturnMac, reference.ReturnMac, StringComparison.Ordinal))
        {
            await _nopLogger.ErrorAsync($"WorldlinePayment: the reference returned on the return url is not the one of the order (returned {reference}, order guid {orderGuid}), payment status shown as unknown");

            var message = await _localizationService.GetResourceAsync(ResourceKeys.FatalErrorMessage);

            return await ShowWarningAsync(message);
        }

        WorldlinePaymentResponse payment;
        bool cancelled;

        // The order's store is used when the order exists; otherwise the current store is used, as
        // in StartPayment.
        try
        {
            (payment, cancelled) = await _worldlinePaymentManager.GetPaymentByReferenceAsync(reference,
                order?.StoreId ?? store.Id);
        }
        catch (WorldlineException exc)
        {
            // A failed lookup links back to the order when one exists, otherwise to the cart.
            await _nopLogger.ErrorAsync($"WorldlinePayment: unable to finish the payment {reference}: {exc.Message}", exc);

            var failureTitle = await _localizationService.GetResourceAsync(ResourceKeys.NoDetailsMessage);
            var failureDetail = await GetFailureDetailAsync(exc);

            return await ShowWarningsAsync(BuildFailureWarnings(failureTitle, failureDetail),
                order != null ? GetRedirectUrl(order.Id) : Url.RouteUrl(NopRouteNames.Standard.CheckoutCart),
                order != null ? backToOrder : backToCart);
        }

        if (_showDebugInfo)
            await LogAsync(
                $"Return handler: payment {payment?.Id}, status '{payment?.Status}', cancelled {cancelled}, order {order?.Id}");

        // No payment was found behind the reference, for example a hosted checkout that was
        // cancelled or left before paying.
        if (payment == null)
        {
            if (order != null)
            {
                // The cancellation note is added only when the reference is the order's own.
                if (cancelled && knownReference)
                    await _worldlinePaymentManager.SaveOrderNoteAsync(order, $"The customer cancelled the payment {reference.Id} hosted checkout.");

                // A payment that is no longer pending has already been settled elsewhere, for
                // example by a webhook, so its customer goes to the result page.
                if (order.PaymentStatus != PaymentStatus.Pending && !differentCustomer)
                    return RedirectToRoute(WorldlineDefaults.ProcessPaymentResult, new { orderId = order.Id });

                var failureMessage = await GetPaymentFailureMessageAsync(null, cancelled);

                return await ShowWarningAsync(failureMessage,
                    differentCustomer
                        ? null
                        : GetRedirectUrl(order.Id),
                    backToOrder);
            }

            // Only a cancellation by the paying customer clears the saved reference and returns to
            // the cart with a notice. Every other case shows a failure message.
            if (cancelled && !differentCustomer)
            {
                //the customer can start over, nothing was created for this request
                if (knownReference)
                    await SetOrderReferenceAsync(customer, store, orderGuid, null);

                _notificationService.WarningNotification(await _localizationService.GetResourceAsync(ResourceKeys.CancelledPaymentMessage));

                return RedirectToRoute(NopRouteNames.Standard.CheckoutCart);
            }

            var failureWarning = await GetPaymentFailureMessageAsync(null, cancelled);

            return await ShowWarningAsync(failureWarning,
                differentCustomer ? null : backToCheckout,
                backToCheckoutText);
        }

        // Checks that the payment belongs to this return. A payment carrying guid A cannot finish
        // an order for url guid B. A payment that carries no guid is accepted only when its
        // reference matches the stored one.
        var paymentOrderGuid = _worldlinePaymentManager.GetOrderGuid(payment);

        if (paymentOrderGuid.HasValue ? paymentOrderGuid.Value != orderGuid : !knownReference)
        {
            await _nopLogger.ErrorAsync($"WorldlinePayment: the payment {payment.Id} carries the order guid {paymentOrderGuid}, not the returned order guid {orderGuid}");

            var message = await _localizationService.GetResourceAsync(ResourceKeys.FatalErrorMessage);

            return await ShowWarningAsync(message);
        }

        if (order != null)
        {
            try
            {
                // A sync failure for an existing order shows the authorization-failed text with
                // the exception message and a retry link.
                await _worldlinePaymentManager.CheckPaymentAsync(payment, order);
            }
            catch (Exception exc)
            {
                await _nopLogger.ErrorAsync($"WorldlinePayment: error resuming the payment {payment.Id} for order {order.Id}: {exc.Message}", exc);

                var message = await _localizationService.GetResourceAsync(ResourceKeys.AuthorizationFailedMessage);

                return await ShowWarningAsync(string.Format(message, exc.Message), GetRedirectUrl(order.Id), backToOrder);
            }

            if (WorldlinePaymentStatus.IsStarted(payment))
            {
                // Another customer's browser gets only a finished message with the order number,
                // never the payer's result page.
                if (differentCustomer)
                {
                    var finishedMessage = await _localizationService.GetResourceAsync(ResourceKeys.PaymentAlreadyFinishedMessage);

                    return await ShowWarningAsync(string.Format(finishedMessage, order.CustomOrderNumber));
                }

                return RedirectToRoute(WorldlineDefaults.ProcessPaymentResult, new { orderId = order.Id });
            }

            // The order is read again after the sync, so the retry decision uses its updated
            // payment status.
            order = await _orderService.GetOrderByIdAsync(order.Id);

            // A retry link is offered only while the order is still Pending and only to the paying
            // customer.
            var canRetry = order.PaymentStatus == PaymentStatus.Pending;
            var resultWarning = await GetPaymentFailureMessageAsync(payment, cancelled);

            return await ShowWarningAsync(resultWarning,
                canRetry && !differentCustomer
                    ? GetRedirectUrl(order.Id)
                    : null,
                backToOrder);
        }

        // For a cart payment, only a started payment places an order. Declined or unfinished
        // payments leave the cart as it is.
        if (!WorldlinePaymentStatus.IsStarted(payment))
        {
            var message = await GetPaymentFailureMessageAsync(payment, cancelled);

            //only the customer that started the payment is sent back to the checkout
            return await ShowWarningAsync(message,
                differentCustomer ? null : backToCheckout,
                backToCheckoutText);
        }

        // May also return an order just placed by a webhook for the same guid.
        var (createdOrder, warnings) = await GetOrCreateOrderAsync(customer, store, orderGuid, payment);

        if (createdOrder == null)
            return await ShowWarningsAsync(warnings,
                differentCustomer ? null : backToCheckout,
                backToCheckoutText);

        try
        {
            // A sync error is only logged. The order exists and the payment was confirmed, so the
            // customer still goes on.
            await _worldlinePaymentManager.CheckPaymentAsync(payment, createdOrder);
        }
        catch (Exception exc)
        {
            await _nopLogger.ErrorAsync($"WorldlinePayment: error confirming the payment {payment.Id} for order {createdOrder.Id}: {exc.Message}", exc);
        }

        if (differentCustomer)
        {
            var finishedMessage = await _localizationService.GetResourceAsync(ResourceKeys.PaymentAlreadyFinishedMessage);

            return await ShowWarningAsync(string.Format(finishedMessage, createdOrder.CustomOrderNumber));
        }

        return RedirectToRoute(WorldlineDefaults.ProcessPaymentResult, new { orderId = createdOrder.Id });
    }

    /// <summary>
    /// Worldline webhook receiver.
    /// </summary>
    public async Task<IActionResult> Webhook()
    {
        // The webhook verification GET is answered with the value of the verification header as
        // plain text and status 200.
        if (HttpMethods.IsGet(Request.Method))
        {
            //the verification request is answered by echoing the value of the verification header
            var challenge = Request.Headers[WorldlineDefaults.WebhookVerificationHeader].ToString();

            return new ContentResult { Content = challenge ?? "", ContentType = MimeTypes.TextPlain, StatusCode = StatusCodes.Status200OK };
        }

        // Other methods that are not POST are acknowledged without any work.
        if (!HttpMethods.IsPost(Request.Method))
            return Ok();

        byte[] body;

        try
        {
            using var buffer = new MemoryStream();

            await Request.Body.CopyToAsync(buffer);

            body = buffer.ToArray();
        }
        catch
        {
            // A body that cannot be read is treated as empty and then ignored by the size check.
            body = Array.Empty<byte>();
        }

        if (body.Length == 0 || body.Length > MaxWebhookBodySize)
            return Ok();

        var signature = Request.Headers[WorldlineDefaults.WebhookSignatureHeader].ToString();
        var keyId = Request.Headers[WorldlineDefaults.WebhookKeyIdHeader].ToString();

        WorldlineWebhookEvent webhookEvent;

        try
        {
            // DateParseHandling.None keeps date fields as raw strings. A body that cannot be
            // parsed yields null, so the missing operation id below ends processing with 200.
            webhookEvent = JsonConvert.DeserializeObject<WorldlineWebhookEvent>(Encoding.UTF8.GetString(body),
                new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }
        catch
        {
            webhookEvent = null;
        }

        var operationId = webhookEvent?.OperationId;

        if (_showDebugInfo)
            await LogAsync(
                $"Webhook: event '{webhookEvent?.Type}', payment '{operationId}', status '{webhookEvent?.Payment?.Status ?? webhookEvent?.Refund?.Status}', key id '{keyId}', source {_webHelper.GetCurrentIpAddress()}");

        if (string.IsNullOrWhiteSpace(operationId))
            return Ok();

        // Webhooks that arrive while the plugin is inactive are acknowledged and not processed.
        if (!await IsPluginActiveAsync())
            return Ok();

        try
        {
            // The key id header picks the credential set the webhook was sent for, falling back to
            // the current store's settings, so the signature is checked with the matching secret.
            var store = await _storeContext.GetCurrentStoreAsync();

            //the webhook key identifies the credential set that received it, the body signature
            //is then checked with that same set
            var settings = await _worldlinePaymentManager.FindSettingsByWebhookKeyAsync(keyId, store.Id) ??
                           await _worldlinePaymentManager.LoadSettingsAsync(store.Id);

            // The signature is checked only when the chosen settings have a webhook secret. A
            // mismatch returns 401, the only non-success status this method returns itself.
            if (!string.IsNullOrWhiteSpace(settings.WebhookSecret) &&
                !WorldlineSignature.IsWebhookSignatureValid(body, signature, settings.WebhookSecret))
            {
                await _nopLogger.WarningAsync($"WorldlinePayment: webhook {webhookEvent.Type} for payment {operationId} rejected, the signature does not match (key id '{keyId}')");

                return Unauthorized();
            }

            var paymentId = _worldlinePaymentManager.GetPaymentId(operationId);

            var storeIds = new List<int>();

            // The store id in the event's merchant parameters is read through GetMetadata by
            // wrapping it in a payment response. That store is tried first, then the current
            // store.
            if (int.TryParse(_worldlinePaymentManager.GetMetadata(new WorldlinePaymentResponse
            {
                PaymentOutput = new WorldlinePaymentOutput { MerchantParameters = webhookEvent.MerchantParameters }
            }, WorldlineDefaults.MetadataStoreId), out var metadataStoreId))
                storeIds.Add(metadataStoreId);

            storeIds.Add(store.Id);

            var payment = await GetWebhookRelatedPaymentAsync(paymentId, storeIds);

            if (payment == null)
                return Ok();

            // The order is found by the guid in the payment's metadata, or by the payment id when
            // the payment carries no guid.
            Guid? orderGuid = _worldlinePaymentManager.GetOrderGuid(payment);
            var mode = _worldlinePaymentManager.GetMetadata(payment, WorldlineDefaults.MetadataMode) ?? "";

            Order order = null;
            // In AfterPayment mode a missing order means it may still have to be placed for this
            // payment.
            if (orderGuid.HasValue)
                order = await _orderService.GetOrderByGuidAsync(orderGuid.Value);
            else
                order = await _worldlinePaymentManager.GetOrderByPaymentIdAsync(paymentId);

            //in the after payment mode the order may still have to be placed for a confirmed payment
            if (order == null && orderGuid.HasValue && mode.Equals(CreateOrderMode.AfterPayment.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                // Only a started payment leads to placing the order; any other status is
                // acknowledged and left alone.
                if (!WorldlinePaymentStatus.IsStarted(payment))
                    return Ok();

                if (!Guid.TryParse(_worldlinePaymentManager.GetMetadata(payment, WorldlineDefaults.MetadataCustomerGuid), out var customerGuid))
                    return Ok();
                var customer = await _customerService.GetCustomerByGuidAsync(customerGuid);
                if (customer == null)
                    return Ok();

                // The customer from the payment's metadata becomes the request's current customer
                // before the order is placed from that customer's cart.
                await _workContext.SetCurrentCustomerAsync(customer);

                // Shares the per-guid lock with ReturnHandler, so when both arrive together one of
                // them places the order and the other receives it.
                var (createdOrder, _) = await GetOrCreateOrderAsync(customer, store, orderGuid.Value, payment);
                order = createdOrder;
            }
            else if (order == null && orderGuid.HasValue)
                order = await _worldlinePaymentManager.GetNopCommerceOrderAsync(orderGuid.Value.ToString());

            // Without an order there is nothing to sync, and the webhook is still answered with
            // 200.
            if (order == null)
            {
                if (_showDebugInfo)
                    await LogAsync(
                        $"Webhook: no order found for the payment {paymentId}, order guid {orderGuid}, status '{payment.Status}', keeping the synchronization");

                return Ok();
            }

            await _worldlinePaymentManager.CheckPaymentAsync(payment, order);
        }
        catch (NoFoundOrderException exc)
        {
            // An order that cannot be found goes only to the debug log. Other errors are written
            // to the error log, and both still end in 200.
            await LogAsync("WorldlinePayment " + exc.Message);
        }
        catch (Exception exc)
        {
            await _nopLogger.ErrorAsync("WorldlinePayment: error processing webhook " + operationId + ": " + exc.Message, exc);

            await LogAsync("WorldlinePayment error " + exc.Message);
        }

        return Ok();
    }

    /// <summary>
    /// Looks the payment up in each of the given stores in turn and returns the first answer.
    /// When every lookup fails, the last error is thrown.
    /// </summary>
    private async Task<WorldlinePaymentResponse> GetWebhookRelatedPaymentAsync(string paymentId, IList<int> storeIds)
    {
        // Store ids of zero or below and repeated ids are skipped. For example, [2, 2] makes one
        // lookup and [0, 1] looks only in store 1.
        Exception lastError = null;

        foreach (var storeId in storeIds.Where(id => id > 0).Distinct())
        {
            try
            {
                // The first lookup that does not throw is returned, even when it returns null. An
                // empty candidate list returns null.
                return await _worldlinePaymentManager.GetPaymentAsync(paymentId, storeId);
            }
            catch (Exception exc)
            {
                lastError = exc;
            }
        }

        // Thrown only when every candidate lookup failed. With stores [2, 1], a failure in 2
        // followed by a success in 1 returns the payment from store 1.
        if (lastError != null)
            throw lastError;

        return null;
    }

    #endregion
}
