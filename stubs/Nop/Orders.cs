// Stands in for the nopCommerce host: Nop.Services.Orders (cart, totals, orders, order processing), plain sums over the in-memory store.
using System.Globalization;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Http.Extensions;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Payments;
using Nop.Services.Shipping;

namespace Nop.Services.Orders
{
    public enum CustomValueDisplayLocation
    {
        ShoppingCart = 0,
        Payment = 10
    }

    public class CustomValue
    {
        public CustomValue(string name, string value, CustomValueDisplayLocation displayLocation = CustomValueDisplayLocation.Payment,
            bool displayToCustomer = true, DateTime? createdOnUtc = null)
        {
            Name = name;
            Value = value;
            DisplayLocation = displayLocation;
            DisplayToCustomer = displayToCustomer;
            CreatedOnUtc = createdOnUtc;
        }

        public string Name { get; set; }

        /// <summary>Same as Name.</summary>
        [JsonIgnore]
        public string Key { get => Name; set => Name = value; }

        public string Value { get; set; }
        public CustomValueDisplayLocation DisplayLocation { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime? CreatedOnUtc { get; set; }
    }

    public class CustomValues : List<CustomValue>
    {
        /// <summary>The value of the named custom value; setting it updates that value or adds a new one.</summary>
        public string this[string name]
        {
            get => Find(name)?.Value;
            set
            {
                if (Find(name) is { } existing)
                    existing.Value = value;
                else
                    Add(new CustomValue(name, value));
            }
        }

        private CustomValue Find(string name)
            => this.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.InvariantCultureIgnoreCase));

        public void FillByXml(string customValuesXml, bool displayToCustomerOnly = false)
        {
            Clear();
            if (string.IsNullOrWhiteSpace(customValuesXml))
                return;
            foreach (var item in XDocument.Parse(customValuesXml).Root?.Elements("item") ?? Enumerable.Empty<XElement>())
            {
                var displayToCustomer = !bool.TryParse((string)item.Element("displayToCustomer"), out var d) || d;
                if (displayToCustomerOnly && !displayToCustomer)
                    continue;
                Enum.TryParse<CustomValueDisplayLocation>((string)item.Element("displayLocation"), out var location);
                DateTime? createdOn = DateTime.TryParse((string)item.Element("createdOn"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var c) ? c : null;
                Add(new CustomValue((string)item.Element("key"), (string)item.Element("value"), location, displayToCustomer, createdOn));
            }
        }

        public string SerializeToXml()
        {
            var root = new XElement("DictionarySerializer", this.Select(v => new XElement("item",
                new XElement("key", v.Name ?? string.Empty),
                new XElement("value", v.Value ?? string.Empty),
                new XElement("displayToCustomer", v.DisplayToCustomer.ToString(CultureInfo.InvariantCulture).ToLowerInvariant()),
                new XElement("displayLocation", v.DisplayLocation.ToString()),
                new XElement("createdOn", v.CreatedOnUtc?.ToString("o", CultureInfo.InvariantCulture) ?? string.Empty))));
            return root.ToString(SaveOptions.DisableFormatting);
        }
    }

    public class AppliedGiftCard
    {
        public decimal AmountCanBeUsed { get; set; }
    }

    public class PlaceOrderResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public Order PlacedOrder { get; set; }

        public void AddError(string error) => Errors.Add(error);
    }

    public interface IShoppingCartService
    {
        Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0,
            int? productId = null, DateTime? createdFromUtc = null, DateTime? createdToUtc = null);
        Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart);
        Task<bool> ShoppingCartIsRecurringAsync(IList<ShoppingCartItem> shoppingCart);
        Task<(decimal subTotal, decimal discountAmount, List<Discount> appliedDiscounts, int? maximumDiscountQty)> GetSubTotalAsync(
            ShoppingCartItem shoppingCartItem, bool includeDiscounts);
    }

    public class ShoppingCartService : IShoppingCartService
    {
        private readonly NopDataStore _store;

        public ShoppingCartService(NopDataStore store) => _store = store;

        public Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0,
            int? productId = null, DateTime? createdFromUtc = null, DateTime? createdToUtc = null)
        {
            ArgumentNullException.ThrowIfNull(customer);
            return Task.FromResult(_store.GetAll<ShoppingCartItem>(i => i.CustomerId == customer.Id
                && (!shoppingCartType.HasValue || i.ShoppingCartType == shoppingCartType.Value)
                && (storeId == 0 || i.StoreId == storeId)
                && (!productId.HasValue || i.ProductId == productId.Value)
                && (!createdFromUtc.HasValue || i.CreatedOnUtc >= createdFromUtc.Value)
                && (!createdToUtc.HasValue || i.CreatedOnUtc <= createdToUtc.Value)));
        }

        private IEnumerable<Product> Products(IList<ShoppingCartItem> cart)
            => (cart ?? new List<ShoppingCartItem>()).Select(i => _store.GetById<Product>(i.ProductId)).Where(p => p != null);

        public Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart)
            => Task.FromResult(Products(shoppingCart).Any(p => p.IsShipEnabled));

        public Task<bool> ShoppingCartIsRecurringAsync(IList<ShoppingCartItem> shoppingCart)
            => Task.FromResult(Products(shoppingCart).Any(p => p.IsRecurring));

        /// <summary>
        /// Price times quantity, with includeDiscounts ignored: no tier prices, attributes or
        /// discounts apply, so discountAmount is always 0, unlike nopCommerce, which applies
        /// discounts when asked. A product missing from the store counts as price 0, so 3 of a
        /// deleted product give 0.
        /// </summary>
        public Task<(decimal subTotal, decimal discountAmount, List<Discount> appliedDiscounts, int? maximumDiscountQty)> GetSubTotalAsync(
            ShoppingCartItem shoppingCartItem, bool includeDiscounts)
        {
            ArgumentNullException.ThrowIfNull(shoppingCartItem);
            var price = _store.GetById<Product>(shoppingCartItem.ProductId)?.Price ?? 0m;
            return Task.FromResult((price * shoppingCartItem.Quantity, 0m, new List<Discount>(), (int?)null));
        }
    }

    public interface IOrderTotalCalculationService
    {
        Task<(decimal discountAmountInclTax, decimal discountAmountExclTax, List<Discount> appliedDiscounts,
            decimal subTotalWithoutDiscountInclTax, decimal subTotalWithoutDiscountExclTax,
            decimal subTotalWithDiscountInclTax, decimal subTotalWithDiscountExclTax, SortedDictionary<decimal, decimal> taxRates)>
            GetShoppingCartSubTotalsAsync(IList<ShoppingCartItem> cart);

        Task<(decimal? shippingTotalInclTax, decimal? shippingTotalExclTax, decimal taxRate, List<Discount> appliedDiscounts)>
            GetShoppingCartShippingTotalsAsync(IList<ShoppingCartItem> cart);

        Task<(decimal? shoppingCartTotal, decimal discountAmount, List<Discount> appliedDiscounts, List<AppliedGiftCard> appliedGiftCards,
            int redeemedRewardPoints, decimal redeemedRewardPointsAmount)>
            GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true);

        Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage);
    }

    /// <summary>Plain sums: items (price × quantity), flat shipping, the selected payment method's fee; no tax, discounts or gift cards.</summary>
    public class OrderTotalCalculationService : IOrderTotalCalculationService
    {
        private readonly NopDataStore _store;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IShippingService _shippingService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IPaymentService _paymentService;

        public OrderTotalCalculationService(NopDataStore store, IShoppingCartService shoppingCartService, IShippingService shippingService,
            IGenericAttributeService genericAttributeService, IPaymentService paymentService)
        {
            _store = store;
            _shoppingCartService = shoppingCartService;
            _shippingService = shippingService;
            _genericAttributeService = genericAttributeService;
            _paymentService = paymentService;
        }

        private async Task<decimal> SubTotalAsync(IList<ShoppingCartItem> cart)
        {
            var total = 0m;
            foreach (var item in cart ?? new List<ShoppingCartItem>())
                total += (await _shoppingCartService.GetSubTotalAsync(item, true)).subTotal;
            return total;
        }

        public async Task<(decimal discountAmountInclTax, decimal discountAmountExclTax, List<Discount> appliedDiscounts,
            decimal subTotalWithoutDiscountInclTax, decimal subTotalWithoutDiscountExclTax,
            decimal subTotalWithDiscountInclTax, decimal subTotalWithDiscountExclTax, SortedDictionary<decimal, decimal> taxRates)>
            GetShoppingCartSubTotalsAsync(IList<ShoppingCartItem> cart)
        {
            var subTotal = await SubTotalAsync(cart);
            return (0m, 0m, new List<Discount>(), subTotal, subTotal, subTotal, subTotal, new SortedDictionary<decimal, decimal>());
        }

        public async Task<(decimal? shippingTotalInclTax, decimal? shippingTotalExclTax, decimal taxRate, List<Discount> appliedDiscounts)>
            GetShoppingCartShippingTotalsAsync(IList<ShoppingCartItem> cart)
        {
            var shipping = await _shippingService.GetShippingRateAsync(cart);
            return (shipping, shipping, 0m, new List<Discount>());
        }

        /// <summary>
        /// useRewardPoints is ignored and no discounts, gift cards or reward points are applied,
        /// unlike nopCommerce. The sum is rounded to 2 places with banker's rounding, so 19.995
        /// gives 20.00 but 0.125 gives 0.12.
        /// </summary>
        public async Task<(decimal? shoppingCartTotal, decimal discountAmount, List<Discount> appliedDiscounts, List<AppliedGiftCard> appliedGiftCards,
            int redeemedRewardPoints, decimal redeemedRewardPointsAmount)>
            GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true)
        {
            var total = await SubTotalAsync(cart) + (await GetShoppingCartShippingTotalsAsync(cart)).shippingTotalInclTax.GetValueOrDefault();

            var customer = cart?.Count > 0 ? _store.GetById<Customer>(cart[0].CustomerId) : null;
            if (usePaymentMethodAdditionalFee && customer != null)
            {
                var systemName = await _genericAttributeService.GetAttributeAsync<string>(customer,
                    NopCustomerDefaults.SelectedPaymentMethodAttribute, cart[0].StoreId);
                if (!string.IsNullOrEmpty(systemName))
                    total += await _paymentService.GetAdditionalHandlingFeeAsync(cart, systemName);
            }

            return (Math.Round(total, 2), 0m, new List<Discount>(), new List<AppliedGiftCard>(), 0, 0m);
        }

        /// <summary>
        /// A percentage fee is taken of the item subtotal alone, so 2.5 on 80.00 gives 2.00,
        /// whereas nopCommerce takes it of the order total without the payment fee, so shipping
        /// counts there.
        /// </summary>
        public async Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage)
        {
            if (!usePercentage || fee <= 0m)
                return fee;
            return Math.Round(await SubTotalAsync(cart) * fee / 100m, 2);
        }
    }

    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<Order> GetOrderByGuidAsync(Guid orderGuid);
        Task UpdateOrderAsync(Order order);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId, bool? isNotReturnable = null, bool? isShipEnabled = null, int vendorId = 0);
        Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId, bool? displayToCustomer = null);
        Task InsertOrderNoteAsync(OrderNote orderNote);
    }

    public class OrderService : IOrderService
    {
        private readonly NopDataStore _store;

        //orders read in this request (scope): the same instance is handed out again, as the host's short-term cache does
        private readonly Dictionary<int, Order> _loaded = new();

        public OrderService(NopDataStore store) => _store = store;

        private Order Loaded(Order order) => order == null ? null : _loaded.TryGetValue(order.Id, out var loaded) ? loaded : _loaded[order.Id] = order;

        public Task<Order> GetOrderByIdAsync(int orderId) => Task.FromResult(Loaded(_store.GetById<Order>(orderId)));

        public Task<Order> GetOrderByGuidAsync(Guid orderGuid)
            => Task.FromResult(orderGuid == Guid.Empty ? null : Loaded(_store.GetAll<Order>(o => o.OrderGuid == orderGuid).FirstOrDefault()));

        public Task UpdateOrderAsync(Order order)
        {
            _store.Update(order);
            _loaded[order.Id] = order;
            return Task.CompletedTask;
        }

        /// <summary>
        /// isNotReturnable and vendorId are ignored in this stub, while nopCommerce filters order
        /// items by both.
        /// </summary>
        public Task<IList<OrderItem>> GetOrderItemsAsync(int orderId, bool? isNotReturnable = null, bool? isShipEnabled = null, int vendorId = 0)
            => Task.FromResult(_store.GetAll<OrderItem>(i => i.OrderId == orderId
                && (!isShipEnabled.HasValue || (_store.GetById<Product>(i.ProductId)?.IsShipEnabled ?? false) == isShipEnabled.Value)));

        public Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId, bool? displayToCustomer = null)
            => Task.FromResult(_store.Query<OrderNote>(q => q.Where(n => n.OrderId == orderId
                && (!displayToCustomer.HasValue || n.DisplayToCustomer == displayToCustomer.Value)).OrderBy(n => n.CreatedOnUtc).ThenBy(n => n.Id)));

        public Task InsertOrderNoteAsync(OrderNote orderNote)
        {
            if (orderNote.CreatedOnUtc == default)
                orderNote.CreatedOnUtc = DateTime.UtcNow;
            _store.Insert(orderNote);
            return Task.CompletedTask;
        }
    }

    public interface IGiftCardService
    {
        Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order);
    }

    public class GiftCardService : IGiftCardService
    {
        private readonly NopDataStore _store;

        public GiftCardService(NopDataStore store) => _store = store;

        public Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order)
            => Task.FromResult(_store.GetAll<GiftCardUsageHistory>(h => h.UsedWithOrderId == order.Id));
    }

    public interface IRewardPointService
    {
        Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int rewardPointsHistoryId);
    }

    public class RewardPointService : IRewardPointService
    {
        private readonly NopDataStore _store;

        public RewardPointService(NopDataStore store) => _store = store;

        public Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int rewardPointsHistoryId)
            => Task.FromResult(_store.GetById<RewardPointsHistory>(rewardPointsHistoryId));
    }

    public interface IOrderProcessingService
    {
        Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest);
        Task SetProcessPaymentRequestAsync(ProcessPaymentRequest processPaymentRequest, bool useNewOrderGuid = false);

        bool CanMarkOrderAsAuthorized(Order order);
        Task MarkAsAuthorizedAsync(Order order);
        bool CanMarkOrderAsPaid(Order order);
        Task MarkOrderAsPaidAsync(Order order);
        bool CanRefundOffline(Order order);
        Task RefundOfflineAsync(Order order);
        bool CanPartiallyRefundOffline(Order order, decimal amountToRefund);
        Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund);
        bool CanVoidOffline(Order order);
        Task VoidOfflineAsync(Order order);

        Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart);
        Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart);
    }

    public class OrderProcessingService : IOrderProcessingService
    {
        /// <summary>Session key of the ProcessPaymentRequest (JSON).</summary>
        public const string ProcessPaymentRequestSessionKey = "OrderPaymentInfo";

        private readonly NopDataStore _store;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IWorkContext _workContext;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IPaymentService _paymentService;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly IOrderService _orderService;
        private readonly OrderSettings _orderSettings;

        public OrderProcessingService(NopDataStore store, IHttpContextAccessor httpContextAccessor, IWorkContext workContext,
            IShoppingCartService shoppingCartService, IOrderTotalCalculationService orderTotalCalculationService,
            IPaymentService paymentService, IPaymentPluginManager paymentPluginManager, IOrderService orderService, OrderSettings orderSettings)
        {
            _store = store;
            _httpContextAccessor = httpContextAccessor;
            _workContext = workContext;
            _shoppingCartService = shoppingCartService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _paymentService = paymentService;
            _paymentPluginManager = paymentPluginManager;
            _orderService = orderService;
            _orderSettings = orderSettings;
        }

        private Task AddNoteAsync(Order order, string note)
            => _orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = note, DisplayToCustomer = false, CreatedOnUtc = DateTime.UtcNow });

        /// <summary>
        /// Checks only for a customer, a non-empty cart and a payment method that loads, whereas
        /// nopCommerce also validates the cart, minimum order amounts and the payment info before
        /// taking payment.
        /// </summary>
        public async Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest)
        {
            ArgumentNullException.ThrowIfNull(processPaymentRequest);
            var result = new PlaceOrderResult();

            var customer = _store.GetById<Customer>(processPaymentRequest.CustomerId);
            if (customer == null)
            {
                result.AddError("Customer is not set");
                return result;
            }

            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, processPaymentRequest.StoreId);
            if (!cart.Any())
            {
                result.AddError("Cart is empty");
                return result;
            }

            var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(processPaymentRequest.PaymentMethodSystemName, customer, processPaymentRequest.StoreId);
            if (paymentMethod == null)
            {
                result.AddError("Payment method couldn't be loaded");
                return result;
            }

            var subTotal = (await _orderTotalCalculationService.GetShoppingCartSubTotalsAsync(cart)).subTotalWithoutDiscountInclTax;
            var shipping = (await _orderTotalCalculationService.GetShoppingCartShippingTotalsAsync(cart)).shippingTotalInclTax.GetValueOrDefault();
            var fee = await _paymentService.GetAdditionalHandlingFeeAsync(cart, processPaymentRequest.PaymentMethodSystemName);
            var total = subTotal + shipping + fee;

            if (processPaymentRequest.OrderGuid == Guid.Empty)
                processPaymentRequest.OrderGuid = Guid.NewGuid();
            processPaymentRequest.OrderTotal = total;

            // The payment method is called even when the total is 0, while nopCommerce skips
            // payment processing for such an order and marks it paid.
            var paymentResult = await paymentMethod.ProcessPaymentAsync(processPaymentRequest) ?? new ProcessPaymentResult();
            if (!paymentResult.Success)
            {
                foreach (var error in paymentResult.Errors)
                    result.AddError(error);
                return result;
            }

            var currency = await _workContext.GetWorkingCurrencyAsync();
            var language = await _workContext.GetWorkingLanguageAsync();
            var requiresShipping = await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart);

            // Only this order row, its items and one note are written here, with no tax,
            // discounts, gift cards, reward points, stock changes, events or e-mails as in
            // nopCommerce's order placement.
            var order = _store.Insert(new Order
            {
                OrderGuid = processPaymentRequest.OrderGuid,
                StoreId = processPaymentRequest.StoreId,
                CustomerId = customer.Id,
                BillingAddressId = customer.BillingAddressId ?? 0,
                ShippingAddressId = requiresShipping ? customer.ShippingAddressId : null,
                CustomerCurrencyCode = currency?.CurrencyCode,
                CurrencyRate = currency?.Rate ?? 1m,
                CustomerLanguageId = language?.Id ?? 0,
                CustomerIp = _httpContextAccessor.HttpContext?.Connection.RemoteIpAddress?.ToString(),
                OrderSubtotalInclTax = subTotal,
                OrderShippingInclTax = shipping,
                PaymentMethodAdditionalFeeInclTax = fee,
                OrderTotal = total,
                PaymentMethodSystemName = processPaymentRequest.PaymentMethodSystemName,
                PaymentStatus = paymentResult.NewPaymentStatus,
                PaidDateUtc = paymentResult.NewPaymentStatus == PaymentStatus.Paid ? DateTime.UtcNow : null,
                AuthorizationTransactionId = paymentResult.AuthorizationTransactionId,
                AuthorizationTransactionCode = paymentResult.AuthorizationTransactionCode,
                AuthorizationTransactionResult = paymentResult.AuthorizationTransactionResult,
                CaptureTransactionId = paymentResult.CaptureTransactionId,
                CaptureTransactionResult = paymentResult.CaptureTransactionResult,
                SubscriptionTransactionId = paymentResult.SubscriptionTransactionId,
                CustomValuesXml = processPaymentRequest.CustomValues?.SerializeToXml(),
                CreatedOnUtc = DateTime.UtcNow
            });
            // The custom number is always the plain Id here, while nopCommerce formats it with the
            // custom order number mask from the order settings.
            order.CustomOrderNumber = order.Id.ToString(CultureInfo.InvariantCulture);
            _store.Update(order);

            foreach (var item in cart)
            {
                var unitPrice = _store.GetById<Product>(item.ProductId)?.Price ?? 0m;
                _store.Insert(new OrderItem
                {
                    OrderId = order.Id,
                    ProductId = item.ProductId,
                    Quantity = item.Quantity,
                    UnitPriceInclTax = unitPrice,
                    PriceInclTax = unitPrice * item.Quantity
                });
            }

            await AddNoteAsync(order, "Order placed");
            _store.Delete<ShoppingCartItem>(i => cart.Any(c => c.Id == i.Id));

            result.PlacedOrder = order;
            return result;
        }

        private ISession Session
            => _httpContextAccessor.HttpContext?.Features.Get<Microsoft.AspNetCore.Http.Features.ISessionFeature>()?.Session;

        public async Task SetProcessPaymentRequestAsync(ProcessPaymentRequest processPaymentRequest, bool useNewOrderGuid = false)
        {
            if (Session is not { } session)
                return;
            if (processPaymentRequest == null)
            {
                await session.RemoveAsync(ProcessPaymentRequestSessionKey);
                return;
            }
            if (useNewOrderGuid)
                processPaymentRequest.OrderGuid = Guid.NewGuid();
            await session.SetAsync(ProcessPaymentRequestSessionKey, processPaymentRequest);
        }

        /// <summary>
        /// This stub has no order status, so unlike nopCommerce it does not refuse cancelled orders
        /// here or in the other checks below.
        /// </summary>
        public bool CanMarkOrderAsAuthorized(Order order) => order?.PaymentStatus == PaymentStatus.Pending;

        public async Task MarkAsAuthorizedAsync(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);
            order.PaymentStatus = PaymentStatus.Authorized;
            await _orderService.UpdateOrderAsync(order);
            await AddNoteAsync(order, "Order has been marked as authorized");
        }

        public bool CanMarkOrderAsPaid(Order order) => order?.PaymentStatus is PaymentStatus.Pending or PaymentStatus.Authorized;

        public async Task MarkOrderAsPaidAsync(Order order)
        {
            if (!CanMarkOrderAsPaid(order))
                throw new NopException("You can't mark this order as paid");
            // Only the payment status, paid date and a note change here, while nopCommerce also
            // updates the order status and publishes an order-paid event.
            order.PaymentStatus = PaymentStatus.Paid;
            order.PaidDateUtc = DateTime.UtcNow;
            await _orderService.UpdateOrderAsync(order);
            await AddNoteAsync(order, "Order has been marked as paid");
        }

        public bool CanRefundOffline(Order order)
            => order is { PaymentStatus: PaymentStatus.Paid, RefundedAmount: 0m } && order.OrderTotal > 0m;

        public async Task RefundOfflineAsync(Order order)
        {
            if (!CanRefundOffline(order))
                throw new NopException("You can't refund this order");
            order.RefundedAmount += order.OrderTotal;
            order.PaymentStatus = PaymentStatus.Refunded;
            await _orderService.UpdateOrderAsync(order);
            await AddNoteAsync(order, $"Order has been marked as refunded. Amount = {order.OrderTotal.ToString("0.00", CultureInfo.InvariantCulture)}");
        }

        public bool CanPartiallyRefundOffline(Order order, decimal amountToRefund)
            => order?.PaymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded
               && amountToRefund > 0m && amountToRefund + order.RefundedAmount <= order.OrderTotal;

        public async Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund)
        {
            if (!CanPartiallyRefundOffline(order, amountToRefund))
                throw new NopException("You can't partially refund (offline) this order");
            order.RefundedAmount += amountToRefund;
            order.PaymentStatus = order.RefundedAmount >= order.OrderTotal ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded;
            await _orderService.UpdateOrderAsync(order);
            await AddNoteAsync(order, $"Order has been marked as partially refunded. Amount = {amountToRefund.ToString("0.00", CultureInfo.InvariantCulture)}");
        }

        /// <summary>
        /// Nothing is checked on the order total here, while nopCommerce also refuses to void an
        /// order whose total is 0.
        /// </summary>
        public bool CanVoidOffline(Order order) => order?.PaymentStatus == PaymentStatus.Authorized;

        public async Task VoidOfflineAsync(Order order)
        {
            if (!CanVoidOffline(order))
                throw new NopException("You can't void this order");
            order.PaymentStatus = PaymentStatus.Voided;
            await _orderService.UpdateOrderAsync(order);
            await AddNoteAsync(order, "Order has been marked as voided");
        }

        public async Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart)
        {
            if (cart == null || !cart.Any() || _orderSettings.MinOrderSubtotalAmount <= 0m)
                return true;
            var subTotal = (await _orderTotalCalculationService.GetShoppingCartSubTotalsAsync(cart)).subTotalWithoutDiscountInclTax;
            return subTotal >= _orderSettings.MinOrderSubtotalAmount;
        }

        public async Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart)
        {
            if (cart == null || !cart.Any() || _orderSettings.MinOrderTotalAmount <= 0m)
                return true;
            var total = (await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal;
            return total.HasValue && total.Value >= _orderSettings.MinOrderTotalAmount;
        }
    }
}
