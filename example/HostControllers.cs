// The example host's pages: the cart, the checkout (payment method, confirm, completed order), the admin order
// actions, the system warnings and the plugin's install, update and uninstall, as nopCommerce runs them.
using System.Net;
using System.Text;
using MelveVo.Plugin.Payments.WorldlinePayment;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Events;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework.Infrastructure;

namespace Example;

/// <summary>What the payment method page shows.</summary>
public record PaymentMethodModel(string SystemName, string Description, decimal Fee, bool Hidden, Type PaymentInfoComponent, IList<Type> Widgets);

/// <summary>
/// Base of the host's controllers. It holds the processor and the host services every page needs,
/// and renders each page as one HTML string; only the payment method page goes through a view.
/// </summary>
public abstract class HostController(WorldlinePaymentProcessor processor, IWorkContext workContext, IStoreContext storeContext,
    IOrderService orderService) : Controller
{
    /// <summary>
    /// Derived controllers reach the primary constructor parameters through these properties, so
    /// each subclass passes the same four services up and then uses them by name.
    /// </summary>
    protected WorldlinePaymentProcessor Processor => processor;
    protected IWorkContext WorkContext => workContext;
    protected IStoreContext StoreContext => storeContext;
    protected IOrderService OrderService => orderService;

    /// <summary>
    /// Null becomes an empty string before encoding, so a missing product name or transaction id
    /// renders as nothing instead of failing.
    /// </summary>
    protected static string Encode(object value) => WebUtility.HtmlEncode(value?.ToString() ?? "");

    /// <summary>
    /// The title is encoded here but the body is inserted as given, so each caller encodes any
    /// customer or order data it puts into the body. The notifications follow the heading, and a
    /// Home link closes every page.
    /// </summary>
    protected ContentResult Page(string title, string body) =>
        Content($"<!DOCTYPE html><html><head><title>{Encode(title)}</title></head><body><h1>{Encode(title)}</h1>{Notifications()}{body}<p><a href=\"/\">Home</a></p></body></html>", "text/html");

    /// <summary>The host's notifications, once each: the notification service keeps a message encoded unless it was asked to leave it unencoded.</summary>
    private string Notifications() => TempData[NopNotificationDefaults.TempDataKey] is string json
        ? "<ul class=\"notifications\">" + string.Concat(JsonConvert.DeserializeObject<List<NotifyData>>(json).Select(n => $"<li class=\"{n.Type}\">{n.Message}</li>")) + "</ul>"
        : "";

    /// <summary>
    /// Each message is encoded as its own list item. The back URL is placed as given, and callers
    /// pass one built by the router.
    /// </summary>
    protected ContentResult Messages(string title, IEnumerable<string> messages, string backUrl) =>
        Page(title, "<ul class=\"messages\">" + string.Concat(messages.Select(m => $"<li>{Encode(m)}</li>")) + $"</ul><a href=\"{backUrl}\">Back</a>");

    /// <summary>
    /// Reads the current customer's shopping cart, not other cart types, for the current store.
    /// Both the cart page and the payment method page read the cart through it.
    /// </summary>
    protected async Task<IList<ShoppingCartItem>> GetCartAsync(IShoppingCartService shoppingCartService) =>
        await shoppingCartService.GetShoppingCartAsync(await workContext.GetCurrentCustomerAsync(), ShoppingCartType.ShoppingCart, (await storeContext.GetCurrentStoreAsync()).Id);
}

public class HomeController(WorldlinePaymentProcessor processor, IWorkContext workContext, IStoreContext storeContext, IOrderService orderService)
    : HostController(processor, workContext, storeContext, orderService)
{
    /// <summary>
    /// Install, update and uninstall are forms because those actions accept only POST. The
    /// configure link comes from the plugin itself.
    /// </summary>
    public IActionResult Index() => Page("Example store", $"""
        <ul>
          <li><a href="{Url.RouteUrl(NopRouteNames.Standard.CheckoutCart)}">Cart</a></li>
          <li><a href="{Url.RouteUrl(NopRouteNames.Standard.CheckoutPaymentMethod)}">Checkout: payment method</a></li>
          <li><a href="{Processor.GetConfigurationPageUrl()}">Admin: configure Worldline</a></li>
          <li><a href="/HostAdmin/SystemWarnings">Admin: system warnings</a></li>
          <li><form method="post" action="/HostAdmin/UpdatePlugin"><button>Admin: update plugin</button></form></li>
          <li><form method="post" action="/HostAdmin/UninstallPlugin"><button>Admin: uninstall plugin</button></form></li>
          <li><form method="post" action="/HostAdmin/InstallPlugin"><button>Admin: install plugin</button></form></li>
        </ul>
        """);
}

public class ShoppingCartController(WorldlinePaymentProcessor processor, IWorkContext workContext, IStoreContext storeContext, IOrderService orderService,
    IShoppingCartService shoppingCartService, IOrderTotalCalculationService orderTotalCalculationService, NopDataStore db)
    : HostController(processor, workContext, storeContext, orderService)
{
    /// <summary>
    /// Lists the cart lines, the total of the whole cart and one add-to-cart form per product.
    /// </summary>
    public async Task<IActionResult> Cart()
    {
        var cart = await GetCartAsync(shoppingCartService);
        // A line whose product is no longer found is shown with an empty name, because Encode
        // turns null into an empty string.
        var lines = cart.Select(item => $"<li>{item.Quantity} x {Encode(db.GetById<Product>(item.ProductId)?.Name)}</li>");
        // Only the first element of the returned tuple, the cart total, is used; the other five
        // elements are discarded.
        var (total, _, _, _, _, _) = await orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
        // Every product in the store gets its own form, which posts its id and a quantity
        // prefilled with 1 to AddProductToCart.
        var products = db.GetAll<Product>().Select(product => $"""
            <li>{Encode(product.Name)} ({product.Price})<form method="post" action="/ShoppingCart/AddProductToCart"><input type="hidden" name="productId" value="{product.Id}" /><input name="quantity" value="1" /><button>Add to cart</button></form></li>
            """);
        return Page("Cart", $"<ul id=\"cart\">{string.Concat(lines)}</ul><p id=\"total\">Total: {total}</p><a href=\"{Url.RouteUrl(NopRouteNames.Standard.CheckoutPaymentMethod)}\">Checkout</a><ul id=\"products\">{string.Concat(products)}</ul>");
    }

    /// <summary>Adds the product to the current customer's cart in the current store, or adds to its line there.</summary>
    [HttpPost]
    public async Task<IActionResult> AddProductToCart(int productId, int quantity)
    {
        // An unknown product id answers 404 before the cart is read or changed.
        if (db.GetById<Product>(productId) == null)
            return NotFound();

        var customer = await WorkContext.GetCurrentCustomerAsync();
        var storeId = (await StoreContext.GetCurrentStoreAsync()).Id;
        // The cart query is narrowed to this product, so at most one existing line is looked at,
        // and the first match is taken.
        var line = (await shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, storeId, productId)).FirstOrDefault();
        // With no line yet, a new item is stored with the posted quantity. Otherwise the quantity
        // is added to the existing line: 2 mugs plus a posted 1 gives one line of 3, and this
        // action adds no second line for the product.
        if (line == null)
            db.Insert(new ShoppingCartItem { StoreId = storeId, CustomerId = customer.Id, ProductId = productId, Quantity = quantity });
        else
        {
            line.Quantity += quantity;
            db.Update(line);
        }
        // Redirecting to the cart after the POST shows the new state and keeps a reload from
        // posting again.
        return RedirectToRoute(NopRouteNames.Standard.CheckoutCart);
    }
}

public class CheckoutController(WorldlinePaymentProcessor processor, IWorkContext workContext, IStoreContext storeContext, IOrderService orderService,
    IShoppingCartService shoppingCartService, IOrderProcessingService orderProcessingService, IGenericAttributeService genericAttributeService,
    IPaymentService paymentService) : HostController(processor, workContext, storeContext, orderService)
{
    /// <summary>The payment method page: the method unless hidden, its fee and description, its payment info form and the widget zone.</summary>
    public async Task<IActionResult> SelectPaymentMethod()
    {
        var cart = await GetCartAsync(shoppingCartService);
        var systemName = Processor.PluginDescriptor.SystemName;
        // Saves this plugin as the customer's selected payment method for the current store before
        // the page renders, so later checkout steps that read that attribute find it.
        await genericAttributeService.SaveAttributeAsync(await WorkContext.GetCurrentCustomerAsync(), NopCustomerDefaults.SelectedPaymentMethodAttribute, systemName, (await StoreContext.GetCurrentStoreAsync()).Id);
        // The widget list holds the plugin's component only when the plugin reports the body-end
        // zone; otherwise the list is empty.
        var widgets = (await Processor.GetWidgetZonesAsync()).Contains(PublicWidgetZones.BodyEndHtmlTagBefore)
            ? new List<Type> { Processor.GetWidgetViewComponent(PublicWidgetZones.BodyEndHtmlTagBefore) }
            : new List<Type>();
        // The fee comes from the host's payment service for this cart and system name. The hide
        // flag is only passed in the model and is not acted on here.
        return View(new PaymentMethodModel(systemName, await Processor.GetPaymentMethodDescriptionAsync(), await paymentService.GetAdditionalHandlingFeeAsync(cart, systemName),
            await Processor.HidePaymentMethodAsync(cart), Processor.GetPublicViewComponent(), widgets));
    }

    /// <summary>The confirm step: validates and reads the payment form, places the order and post-processes the payment.</summary>
    [HttpPost]
    public async Task<IActionResult> Confirm()
    {
        // Every failure on this step links back to the payment method page.
        var back = Url.RouteUrl(NopRouteNames.Standard.CheckoutPaymentMethod);
        // Warnings from the plugin's form check end the step before any order exists, and are
        // listed for the customer.
        var warnings = await Processor.ValidatePaymentFormAsync(Request.Form);
        if (warnings.Any())
            return Messages("Payment information", warnings, back);

        // The plugin builds the request from the posted form. The host then sets the store,
        // customer, method and a fresh order GUID, overwriting whatever the plugin put in those
        // fields.
        var request = await Processor.GetPaymentInfoAsync(Request.Form);
        request.StoreId = (await StoreContext.GetCurrentStoreAsync()).Id;
        request.CustomerId = (await WorkContext.GetCurrentCustomerAsync()).Id;
        request.PaymentMethodSystemName = Processor.PluginDescriptor.SystemName;
        request.OrderGuid = Guid.NewGuid();
        // The request is registered before PlaceOrderAsync, so it is already set while the order
        // is being placed.
        await orderProcessingService.SetProcessPaymentRequestAsync(request);

        var result = await orderProcessingService.PlaceOrderAsync(request);
        // A failed placement lists the errors, and no post-processing happens.
        if (!result.Success)
            return Messages("The order was not placed", result.Errors, back);

        // Post-processing may set a redirect directly on the response instead of returning one.
        await Processor.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = result.PlacedOrder });
        // A 3xx status means that redirect is already set, so an empty result keeps it. For
        // example, 302 ends here with EmptyResult, while 200 goes on to redirect to
        // checkout/completed/{id}.
        if (Response.StatusCode is >= 300 and < 400)
            return new EmptyResult();

        return RedirectToRoute(WorldlineDefaults.ProcessPaymentResult, new { orderId = result.PlacedOrder.Id });
    }

    /// <summary>The order page: payment status, transaction ids, notes, the pay-again link and the admin order actions.</summary>
    public async Task<IActionResult> Completed(int orderId)
    {
        // An unknown order id answers 404.
        var order = await OrderService.GetOrderByIdAsync(orderId);
        if (order == null)
            return NotFound();

        var notes = await OrderService.GetOrderNotesByOrderIdAsync(order.Id);
        var body = new StringBuilder($"""
            <table id="order">
              <tr><td>Order</td><td id="order-id">{order.Id}</td></tr>
              <tr><td>Total</td><td>{order.OrderTotal} (refunded {order.RefundedAmount})</td></tr>
              <tr><td>Payment status</td><td id="payment-status">{order.PaymentStatus}</td></tr>
              <tr><td>Authorization</td><td id="authorization">{Encode(order.AuthorizationTransactionId)} {Encode(order.AuthorizationTransactionResult)}</td></tr>
              <tr><td>Capture</td><td id="capture">{Encode(order.CaptureTransactionId)} {Encode(order.CaptureTransactionResult)}</td></tr>
              <tr><td>Subscription</td><td id="subscription">{Encode(order.SubscriptionTransactionId)}</td></tr>
            </table>
            <ul id="notes">{string.Concat(notes.Select(note => $"<li>{Encode(note.Note)}</li>"))}</ul>
            """);
        // Pay again appears only when the order is still pending and the plugin allows its payment
        // to be re-posted; both checks must pass.
        if (order.PaymentStatus == PaymentStatus.Pending && await Processor.CanRePostProcessPaymentAsync(order))
            body.Append($"<form method=\"post\" action=\"/Checkout/RePostPayment?orderId={order.Id}\"><button id=\"pay-again\">Pay again</button></form>");
        // Adds one admin form per action, each posting to the HostAdmin action of the same name.
        // Only PartialRefund carries a field, which binds to that action's decimal amount
        // parameter.
        foreach (var action in new[] { "Capture", "Refund", "PartialRefund", "Void", "NextRecurringPayment", "CancelRecurringPayment" })
            body.Append($"<form method=\"post\" action=\"/HostAdmin/{action}?orderId={order.Id}\">{(action == "PartialRefund" ? "<input name=\"amount\" />" : "")}<button>Admin: {action}</button></form>");
        // The title uses the custom order number, which NextRecurringPayment sets to the id for
        // the orders it creates.
        return Page($"Order {order.CustomOrderNumber}", body.ToString());
    }

    /// <summary>Pays a pending order again, as the host's order details page does.</summary>
    [HttpPost]
    public async Task<IActionResult> RePostPayment(int orderId)
    {
        var order = await OrderService.GetOrderByIdAsync(orderId);
        // A missing order, or one the plugin will not re-post, goes straight back to the order
        // page; that page answers 404 when the order does not exist.
        if (order == null || !await Processor.CanRePostProcessPaymentAsync(order))
            return RedirectToRoute(WorldlineDefaults.ProcessPaymentResult, new { orderId });

        await Processor.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = order });
        // Uses the same redirect check as Confirm: a 3xx status set by the plugin is kept, and
        // anything else goes back to the order page.
        return Response.StatusCode is >= 300 and < 400 ? new EmptyResult() : RedirectToRoute(WorldlineDefaults.ProcessPaymentResult, new { orderId });
    }
}

/// <summary>The admin's order actions, system warnings and plugin management, applying the plugin's results as nopCommerce does.</summary>
public class HostAdminController(WorldlinePaymentProcessor processor, IWorkContext workContext, IStoreContext storeContext, IOrderService orderService,
    NopDataStore db, IEnumerable<IConsumer<SystemWarningCreatedEvent>> consumers) : HostController(processor, workContext, storeContext, orderService)
{
    /// <summary>
    /// Shared flow of the admin order actions. The action calls the plugin and returns its errors
    /// plus a function that writes the result into an order. If there are errors, nothing is saved
    /// and they are listed. Otherwise the order is read again, changed, saved and given a note with
    /// the done text, and then the order page is shown.
    /// </summary>
    private async Task<IActionResult> ApplyAsync(int orderId, string done, Func<Order, Task<(IList<string> errors, Action<Order> apply)>> action)
    {
        var order = await OrderService.GetOrderByIdAsync(orderId);
        var (errors, apply) = await action(order);
        var back = Url.RouteUrl(WorldlineDefaults.ProcessPaymentResult, new { orderId });
        if (errors.Any())
            return Messages("Error", errors, back);

        // Reading the order again applies the changes to the stored order as it stands after the
        // plugin's call, not to the instance that was handed to the plugin.
        order = await OrderService.GetOrderByIdAsync(orderId);
        apply(order);
        await OrderService.UpdateOrderAsync(order);
        await OrderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = done, CreatedOnUtc = DateTime.UtcNow });
        return Redirect(back);
    }

    [HttpPost]
    public Task<IActionResult> Capture(int orderId) => ApplyAsync(orderId, "Order has been captured", async order =>
    {
        var result = await Processor.CaptureAsync(new CapturePaymentRequest { Order = order });
        return (result.Errors, o =>
        {
            o.CaptureTransactionId = result.CaptureTransactionId;
            o.CaptureTransactionResult = result.CaptureTransactionResult;
            o.PaymentStatus = result.NewPaymentStatus;
            // The paid date is set to now only when the capture leaves the order Paid; any other
            // status keeps the earlier date.
            o.PaidDateUtc = result.NewPaymentStatus == PaymentStatus.Paid ? DateTime.UtcNow : o.PaidDateUtc;
        });
    });

    /// <summary>
    /// Refunds the whole order; the partial form posts its amount to PartialRefund instead.
    /// </summary>
    [HttpPost]
    public Task<IActionResult> Refund(int orderId) => RefundAsync(orderId, null);

    [HttpPost]
    public Task<IActionResult> PartialRefund(int orderId, decimal amount) => RefundAsync(orderId, amount);

    /// <summary>
    /// A null amount means a full refund of the order total with the plain note. A value makes a
    /// partial refund, and the amount goes into the note, e.g. "Order has been partially refunded.
    /// Amount = 10".
    /// </summary>
    private Task<IActionResult> RefundAsync(int orderId, decimal? amount) => ApplyAsync(orderId, amount.HasValue ? $"Order has been partially refunded. Amount = {amount}" : "Order has been refunded", async order =>
    {
        // With an order total of 25, no amount refunds 25, while a partial refund of 10 sends 10
        // with IsPartialRefund set to true.
        var toRefund = amount ?? order.OrderTotal;
        var result = await Processor.RefundAsync(new RefundPaymentRequest { Order = order, AmountToRefund = toRefund, IsPartialRefund = amount.HasValue });
        return (result.Errors, o =>
        {
            // The refunded amount grows by what was sent, e.g. from 0 to 10 after that partial
            // refund. The new status comes from the plugin.
            o.RefundedAmount += toRefund;
            o.PaymentStatus = result.NewPaymentStatus;
        });
    });

    [HttpPost]
    public Task<IActionResult> Void(int orderId) => ApplyAsync(orderId, "Order has been voided", async order =>
    {
        var result = await Processor.VoidAsync(new VoidPaymentRequest { Order = order });
        // Voiding changes only the payment status.
        return (result.Errors, o => o.PaymentStatus = result.NewPaymentStatus);
    });

    /// <summary>Charges the next cycle of a recurring order: on success the next order is created from the initial one.</summary>
    [HttpPost]
    public async Task<IActionResult> NextRecurringPayment(int orderId)
    {
        var initial = await OrderService.GetOrderByIdAsync(orderId);
        // The request copies the store, customer, total and method from the initial order and
        // links that order as InitialOrder. The new GUID also becomes the GUID of the order
        // created on success.
        var request = new ProcessPaymentRequest
        {
            StoreId = initial.StoreId, CustomerId = initial.CustomerId, OrderGuid = Guid.NewGuid(), OrderTotal = initial.OrderTotal,
            PaymentMethodSystemName = initial.PaymentMethodSystemName, InitialOrder = initial
        };
        var result = await Processor.ProcessRecurringPaymentAsync(request);
        // On failure the errors are listed, and no order is created.
        if (!result.Success)
            return Messages("The recurring payment failed", result.Errors, Url.RouteUrl(WorldlineDefaults.ProcessPaymentResult, new { orderId }));

        // The JSON round trip gives a separate copy of the initial order's serialized properties,
        // so changing the copy leaves the initial order untouched.
        var next = JsonConvert.DeserializeObject<Order>(JsonConvert.SerializeObject(initial));
        next.OrderGuid = request.OrderGuid;
        next.PaymentStatus = result.NewPaymentStatus;
        next.AuthorizationTransactionId = result.AuthorizationTransactionId;
        next.AuthorizationTransactionResult = result.AuthorizationTransactionResult;
        next.CaptureTransactionId = result.CaptureTransactionId;
        next.CaptureTransactionResult = result.CaptureTransactionResult;
        next.SubscriptionTransactionId = result.SubscriptionTransactionId;
        // Refunds made on the initial order are not carried over to the new one.
        next.RefundedAmount = 0;
        // Insert gives the copy its id, so the custom order number can only be set afterwards,
        // which takes a second write; e.g. id 7 gives the number "7".
        db.Insert(next);
        next.CustomOrderNumber = next.Id.ToString();
        db.Update(next);
        // Each item of the initial order is inserted again with its order id set to the new order.
        foreach (var item in await OrderService.GetOrderItemsAsync(initial.Id))
        {
            item.OrderId = next.Id;
            db.Insert(item);
        }

        return RedirectToRoute(WorldlineDefaults.ProcessPaymentResult, new { orderId = next.Id });
    }

    [HttpPost]
    public Task<IActionResult> CancelRecurringPayment(int orderId) => ApplyAsync(orderId, "Recurring payment has been cancelled", async order =>
    {
        var result = await Processor.CancelRecurringPaymentAsync(new CancelRecurringPaymentRequest { Order = order });
        // Cancelling changes no field of the order; on success only the note is added.
        return (result.Errors, _ => { });
    });

    /// <summary>The system warnings page: publishes the event to its consumers.</summary>
    public async Task<IActionResult> SystemWarnings()
    {
        // One event instance is handed to each consumer in turn. Consumers add their warnings to
        // it, and the list is read once they have all run.
        var warnings = new SystemWarningCreatedEvent();
        foreach (var consumer in consumers)
            await consumer.HandleEventAsync(warnings);
        // A warning's text is encoded unless the warning is marked DontEncode, in which case it is
        // inserted as markup.
        return Page("System warnings", "<ul id=\"warnings\">" + string.Concat(warnings.SystemWarnings.Select(w => $"<li class=\"{w.Level}\">{(w.DontEncode ? w.Text : Encode(w.Text))}</li>")) + "</ul>");
    }

    [HttpPost]
    public async Task<IActionResult> InstallPlugin()
    {
        await Processor.InstallAsync();
        return Page("Plugin installed", "");
    }

    [HttpPost]
    public async Task<IActionResult> UpdatePlugin()
    {
        // The descriptor's version is passed as both the current and the target version, so the
        // update runs toward the version already installed.
        await Processor.UpdateAsync(Processor.PluginDescriptor.Version, Processor.PluginDescriptor.Version);
        return Page("Plugin updated", "");
    }

    [HttpPost]
    public async Task<IActionResult> UninstallPlugin()
    {
        await Processor.UninstallAsync();
        return Page("Plugin uninstalled", "");
    }
}
