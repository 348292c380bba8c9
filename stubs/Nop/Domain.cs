// Stands in for the nopCommerce host: the Nop.Core.Domain entities, enums and settings the plugin uses.
using Nop.Core.Configuration;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Payments;

namespace Nop.Core.Domain.Localization
{
    /// <summary>An entity whose properties can be localized (LocalizedProperty).</summary>
    public interface ILocalizedEntity
    {
    }

    public class Language : BaseEntity
    {
        public string Name { get; set; }
        public string LanguageCulture { get; set; }
        public string UniqueSeoCode { get; set; }
        public bool Published { get; set; } = true;
        public int DisplayOrder { get; set; }
    }

    public class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }

    public class LocalizedProperty : BaseEntity
    {
        public int EntityId { get; set; }
        public int LanguageId { get; set; }
        public string LocaleKeyGroup { get; set; }
        public string LocaleKey { get; set; }
        public string LocaleValue { get; set; }
    }
}

namespace Nop.Core.Domain.Configuration
{
    public class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Common
{
    public class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Company { get; set; }
        public int? CountryId { get; set; }
        public int? StateProvinceId { get; set; }
        public string City { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string ZipPostalCode { get; set; }
        public string PhoneNumber { get; set; }
    }

    public class GenericAttribute : BaseEntity
    {
        public int EntityId { get; set; }
        public string KeyGroup { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity, ISoftDeletedEntity
    {
        public Guid CustomerGuid { get; set; } = Guid.NewGuid();
        public string Email { get; set; }
        public string Username { get; set; }
        public int? BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public bool Active { get; set; } = true;
        public bool Deleted { get; set; }
    }

    public static class NopCustomerDefaults
    {
        public const string SelectedPaymentMethodAttribute = "SelectedPaymentMethod";
        public const string CurrencyIdAttribute = "CurrencyId";
        public const string AdminAreaStoreScopeConfigurationAttribute = "AdminAreaStoreScopeConfiguration";
    }

    public class RewardPointsHistory : BaseEntity
    {
        public int CustomerId { get; set; }
        public int StoreId { get; set; }
        public int Points { get; set; }
        public decimal UsedAmount { get; set; }
    }
}

namespace Nop.Core.Domain.Directory
{
    public enum RoundingType
    {
        Rounding001 = 0,
        Rounding005Up = 10,
        Rounding005Down = 20,
        Rounding01 = 25,
        Rounding01Up = 30,
        Rounding01Down = 40,
        Rounding05 = 50,
        Rounding1 = 60,
        Rounding1Up = 70
    }

    public class Currency : BaseEntity
    {
        public string Name { get; set; }
        public string CurrencyCode { get; set; }
        /// <summary>
        /// Rate defaults to 1 and Published (below) to true in this stub, while nopCommerce's
        /// Currency starts them at 0 and false.
        /// </summary>
        public decimal Rate { get; set; } = 1m;
        /// <summary>Culture used to format prices, e.g. "en-US"; empty formats as "12.34 EUR".</summary>
        public string DisplayLocale { get; set; }
        public bool Published { get; set; } = true;
        public int DisplayOrder { get; set; }
        public RoundingType RoundingType { get; set; }
    }

    public class CurrencySettings : ISettings
    {
        public int PrimaryStoreCurrencyId { get; set; }
    }

    public class Country : BaseEntity
    {
        public string Name { get; set; }
        public string TwoLetterIsoCode { get; set; }
        public string ThreeLetterIsoCode { get; set; }
    }

    public class StateProvince : BaseEntity
    {
        public int CountryId { get; set; }
        public string Name { get; set; }
        public string Abbreviation { get; set; }
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Name { get; set; }
        /// <summary>Store URL, e.g. "http://localhost:5000/".</summary>
        public string Url { get; set; }
        public int DisplayOrder { get; set; }
    }
}

namespace Nop.Core.Domain.Catalog
{
    public class Product : BaseEntity, ILocalizedEntity, ISoftDeletedEntity
    {
        public string Name { get; set; }
        public string Sku { get; set; }
        public decimal Price { get; set; }
        public bool IsShipEnabled { get; set; }
        public bool IsRecurring { get; set; }
        /// <summary>
        /// Published defaults to true in this stub, unlike nopCommerce's Product, where a new
        /// product stays unpublished until set.
        /// </summary>
        public bool Published { get; set; } = true;
        public bool Deleted { get; set; }
    }
}

namespace Nop.Core.Domain.Payments
{
    public enum PaymentStatus
    {
        Pending = 10,
        Authorized = 20,
        Paid = 30,
        PartiallyRefunded = 35,
        Refunded = 40,
        Voided = 50
    }

    public class PaymentSettings : ISettings
    {
        public List<string> ActivePaymentMethodSystemNames { get; set; } = new();
    }
}

namespace Nop.Core.Domain.Cms
{
    public class WidgetSettings : ISettings
    {
        public List<string> ActiveWidgetSystemNames { get; set; } = new();
    }
}

namespace Nop.Core.Domain.Discounts
{
    public class Discount : BaseEntity
    {
        public string Name { get; set; }
    }
}

namespace Nop.Core.Domain.Orders
{
    public class Order : BaseEntity, ISoftDeletedEntity
    {
        public Guid OrderGuid { get; set; }
        public string CustomOrderNumber { get; set; }
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public string CustomerCurrencyCode { get; set; }
        /// <summary>
        /// CurrencyRate defaults to 1 here, while nopCommerce's Order starts it at 0.
        /// </summary>
        public decimal CurrencyRate { get; set; } = 1m;
        public int CustomerLanguageId { get; set; }
        public string CustomerIp { get; set; }
        public decimal OrderSubtotalInclTax { get; set; }
        public decimal OrderSubTotalDiscountInclTax { get; set; }
        public decimal OrderShippingInclTax { get; set; }
        public decimal PaymentMethodAdditionalFeeInclTax { get; set; }
        public decimal OrderDiscount { get; set; }
        public decimal OrderTotal { get; set; }
        public decimal RefundedAmount { get; set; }
        public int? RedeemedRewardPointsEntryId { get; set; }
        public string PaymentMethodSystemName { get; set; }
        /// <summary>
        /// Held directly as the enum and starting at Pending in this stub, whereas nopCommerce's
        /// Order keeps a PaymentStatusId that starts at 0, which is no PaymentStatus value.
        /// </summary>
        public PaymentStatus PaymentStatus { get; set; } = PaymentStatus.Pending;
        public string AuthorizationTransactionId { get; set; }
        public string AuthorizationTransactionCode { get; set; }
        public string AuthorizationTransactionResult { get; set; }
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public string SubscriptionTransactionId { get; set; }
        public string CustomValuesXml { get; set; }
        public DateTime? PaidDateUtc { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public bool Deleted { get; set; }
    }

    public class OrderItem : BaseEntity
    {
        /// <summary>
        /// A new OrderItem gets a fresh Guid here, while in nopCommerce OrderItemGuid stays empty
        /// until the caller sets it.
        /// </summary>
        public Guid OrderItemGuid { get; set; } = Guid.NewGuid();
        public int OrderId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPriceInclTax { get; set; }
        public decimal PriceInclTax { get; set; }
    }

    public class OrderNote : BaseEntity
    {
        public int OrderId { get; set; }
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public enum ShoppingCartType
    {
        ShoppingCart = 1,
        Wishlist = 2
    }

    public class ShoppingCartItem : BaseEntity
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int ProductId { get; set; }
        /// <summary>
        /// Quantity starts at 1 and CreatedOnUtc at the current time in this stub, while
        /// nopCommerce's ShoppingCartItem leaves both at 0 and DateTime.MinValue.
        /// </summary>
        public int Quantity { get; set; } = 1;
        public ShoppingCartType ShoppingCartType { get; set; } = ShoppingCartType.ShoppingCart;
        public DateTime CreatedOnUtc { get; set; } = DateTime.UtcNow;
    }

    public class GiftCardUsageHistory : BaseEntity
    {
        public int GiftCardId { get; set; }
        public int UsedWithOrderId { get; set; }
        public decimal UsedValue { get; set; }
    }

    public class OrderSettings : ISettings
    {
        public decimal MinOrderSubtotalAmount { get; set; }
        public decimal MinOrderTotalAmount { get; set; }
    }

    public class ShoppingCartSettings : ISettings
    {
        public bool RoundPricesDuringCalculation { get; set; } = true;
    }
}

namespace Nop.Core.Domain.Shipping
{
    /// <summary>
    /// nopCommerce's ShippingSettings has no FlatShippingRate, because rates there come from
    /// shipping rate computation plugins and not from a setting.
    /// </summary>
    public class ShippingSettings : ISettings
    {
        /// <summary>Flat shipping rate of a cart that requires shipping.</summary>
        public decimal FlatShippingRate { get; set; }
    }
}

namespace Nop.Core.Domain.Tax
{
    public enum TaxDisplayType
    {
        IncludingTax = 0,
        ExcludingTax = 10
    }
}

namespace Nop.Core.Domain.Messages
{
    public class EmailAccount : BaseEntity
    {
        public string Email { get; set; }
        public string DisplayName { get; set; }
    }
}

namespace Nop.Core.Domain.Logging
{
    public enum LogLevel
    {
        Debug = 10,
        Information = 20,
        Warning = 30,
        Error = 40,
        Fatal = 50
    }

    public class Log : BaseEntity
    {
        public LogLevel LogLevel { get; set; }
        public string ShortMessage { get; set; }
        public string FullMessage { get; set; }
        public int? CustomerId { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}
