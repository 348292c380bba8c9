// Stands in for the nopCommerce host: Nop.Services (settings, localization, common, customers, directory, stores, catalog, tax, logging, messages, …), in memory.
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Localization;

namespace Nop.Services
{
    public static class Extensions
    {
        /// <summary>Select list of an enum: value = the int value, text = the localized name ("Enums.{FullName}.{Name}") or the name.</summary>
        public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true,
            int[] valuesToExclude = null, bool useLocalization = true) where TEnum : struct
        {
            if (!typeof(TEnum).IsEnum)
                throw new ArgumentException("An Enumeration type is required.", nameof(enumObj));

            ILocalizationService localizationService = null;
            if (useLocalization && EngineContext.Current.ServiceProvider != null)
                localizationService = EngineContext.Current.Resolve<ILocalizationService>();

            var items = new List<SelectListItem>();
            foreach (var value in Enum.GetValues(typeof(TEnum)).Cast<TEnum>())
            {
                var id = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                if (valuesToExclude?.Contains(id) == true)
                    continue;
                var text = value.ToString();
                if (localizationService != null)
                {
                    var key = $"Enums.{typeof(TEnum).FullName}.{text}";
                    var resource = await localizationService.GetResourceAsync(key);
                    if (!string.IsNullOrEmpty(resource) && resource != key)
                        text = resource;
                }
                items.Add(new SelectListItem(text, id.ToString(CultureInfo.InvariantCulture)));
            }

            var selected = markCurrentAsSelected ? Convert.ToInt32(enumObj, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) : null;
            return new SelectList(items, nameof(SelectListItem.Value), nameof(SelectListItem.Text), selected);
        }
    }

    public static class NopLocaleResourceNames
    {
        public static class Payments
        {
            public static class Configuration
            {
                public const string Updated = "Admin.Configuration.Updated";
            }
        }
    }

    /// <summary>Converts stored strings: TypeDescriptor converters for simple types and enums, JSON for the rest.</summary>
    internal static class StoredValue
    {
        private static bool IsSimple(TypeConverter converter)
            => converter.CanConvertFrom(typeof(string)) && converter.CanConvertTo(typeof(string));

        public static string ToText(object value, Type type)
        {
            if (value == null)
                return null;
            var converter = TypeDescriptor.GetConverter(type);
            return IsSimple(converter) ? converter.ConvertToInvariantString(value) : JsonConvert.SerializeObject(value);
        }

        public static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            if (text == null)
                return false;
            try
            {
                var converter = TypeDescriptor.GetConverter(type);
                value = IsSimple(converter) ? converter.ConvertFromInvariantString(text) : JsonConvert.DeserializeObject(text, type);
                return value != null || !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static PropertyInfo Property<T, TProp>(Expression<Func<T, TProp>> keySelector)
        {
            var body = keySelector.Body is UnaryExpression unary ? unary.Operand : keySelector.Body;
            return (body as MemberExpression)?.Member as PropertyInfo
                ?? throw new ArgumentException($"Expression '{keySelector}' does not name a property.", nameof(keySelector));
        }
    }
}

namespace Nop.Services.Configuration
{
    public static class NopSettingsDefaults
    {
        public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.", "Nop.setting.");
    }

    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task ClearCacheAsync();
    }

    /// <summary>Settings stored as Setting rows named "{TypeName}.{PropertyName}" per store (0 = all stores).</summary>
    public class SettingService : ISettingService
    {
        private readonly NopDataStore _store;

        public SettingService(NopDataStore store) => _store = store;

        private static IEnumerable<PropertyInfo> SettingProperties(Type type)
            => type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0);

        private static string Key(Type type, PropertyInfo property) => type.Name + "." + property.Name;

        private static bool SameName(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>Builds a settings object of the type for a store (falling back to the values of store 0).</summary>
        public ISettings LoadSetting(Type type, int storeId = 0)
        {
            var settings = (ISettings)Activator.CreateInstance(type);
            var prefix = type.Name + ".";
            var stored = _store.GetAll<Setting>(s => s.Name != null && s.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && (s.StoreId == storeId || s.StoreId == 0));
            foreach (var property in SettingProperties(type))
            {
                var key = Key(type, property);
                var setting = stored.FirstOrDefault(s => SameName(s.Name, key) && s.StoreId == storeId)
                    ?? stored.FirstOrDefault(s => SameName(s.Name, key) && s.StoreId == 0);
                if (setting != null && StoredValue.TryParse(setting.Value, property.PropertyType, out var value))
                    property.SetValue(settings, value);
            }
            return settings;
        }

        public Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
            => Task.FromResult((T)LoadSetting(typeof(T), storeId));

        private void SetSetting(string key, string value, int storeId)
        {
            var existing = _store.GetAll<Setting>(s => SameName(s.Name, key) && s.StoreId == storeId).FirstOrDefault();
            if (existing == null)
            {
                _store.Insert(new Setting { Name = key, Value = value ?? string.Empty, StoreId = storeId });
                return;
            }
            existing.Value = value ?? string.Empty;
            _store.Update(existing);
        }

        private void SaveProperty<T>(T settings, PropertyInfo property, int storeId)
            => SetSetting(Key(typeof(T), property), StoredValue.ToText(property.GetValue(settings), property.PropertyType), storeId);

        public Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in SettingProperties(typeof(T)))
                SaveProperty(settings, property, storeId);
            return Task.CompletedTask;
        }

        public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            SaveProperty(settings, StoredValue.Property(keySelector), storeId);
            return Task.CompletedTask;
        }

        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
            {
                await SaveSettingAsync(settings, keySelector, storeId, clearCache);
                return;
            }
            var key = Key(typeof(T), StoredValue.Property(keySelector));
            _store.Delete<Setting>(s => SameName(s.Name, key) && s.StoreId == storeId);
        }

        public Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var keys = SettingProperties(typeof(T)).Select(p => Key(typeof(T), p)).ToList();
            _store.Delete<Setting>(s => keys.Any(k => SameName(k, s.Name)));
            return Task.CompletedTask;
        }

        public Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
        {
            var key = Key(typeof(T), StoredValue.Property(keySelector));
            return Task.FromResult(_store.GetAll<Setting>(s => SameName(s.Name, key) && s.StoreId == storeId).Any());
        }

        /// <summary>
        /// This stub keeps no cache, so this method and every clearCache argument do nothing and
        /// each load reads the store directly; nopCommerce caches settings and clears that cache
        /// here.
        /// </summary>
        public Task ClearCacheAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);

        Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector,
            int? languageId = null, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true)
            where TEntity : BaseEntity, ILocalizedEntity;

        Task<string> GetLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
            int languageId, int storeId, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true)
            where TSettings : ISettings, new();

        Task SaveLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
            int languageId, string value) where TSettings : ISettings, new();
    }

    public class LocalizationService : ILocalizationService
    {
        private readonly NopDataStore _store;
        private readonly IWorkContext _workContext;

        public LocalizationService(NopDataStore store, IWorkContext workContext)
        {
            _store = store;
            _workContext = workContext;
        }

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        public async Task<string> GetResourceAsync(string resourceKey)
        {
            if (string.IsNullOrEmpty(resourceKey))
                return string.Empty;
            var language = await _workContext.GetWorkingLanguageAsync();
            var languageId = language?.Id ?? 0;
            var resource = _store.GetAll<LocaleStringResource>(r => r.LanguageId == languageId && Same(r.ResourceName, resourceKey.Trim())).FirstOrDefault();
            return resource?.ResourceValue ?? resourceKey;
        }

        public Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
        {
            var languageIds = languageId.HasValue ? new List<int> { languageId.Value } : _store.GetAll<Language>().Select(l => l.Id).ToList();
            foreach (var id in languageIds)
            foreach (var (name, value) in resources)
            {
                var existing = _store.GetAll<LocaleStringResource>(r => r.LanguageId == id && Same(r.ResourceName, name)).FirstOrDefault();
                if (existing == null)
                    _store.Insert(new LocaleStringResource { LanguageId = id, ResourceName = name, ResourceValue = value });
                else
                {
                    existing.ResourceValue = value;
                    _store.Update(existing);
                }
            }
            return Task.CompletedTask;
        }

        public Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
        {
            _store.Delete<LocaleStringResource>(r => (!languageId.HasValue || r.LanguageId == languageId.Value)
                && r.ResourceName != null && r.ResourceName.StartsWith(resourceNamePrefix ?? string.Empty, StringComparison.OrdinalIgnoreCase));
            return Task.CompletedTask;
        }

        private LocalizedProperty FindLocalized(int entityId, int languageId, string keyGroup, string key)
            => _store.GetAll<LocalizedProperty>(p => p.EntityId == entityId && p.LanguageId == languageId
                && Same(p.LocaleKeyGroup, keyGroup) && Same(p.LocaleKey, key)).FirstOrDefault();

        /// <summary>
        /// ensureTwoPublishedLanguages is ignored in this stub, so a stored localized value is
        /// returned even with one published language; nopCommerce skips the lookup and returns the
        /// default unless at least two published languages exist when the flag is set.
        /// </summary>
        public async Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector,
            int? languageId = null, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true)
            where TEntity : BaseEntity, ILocalizedEntity
        {
            ArgumentNullException.ThrowIfNull(entity);
            var property = StoredValue.Property(keySelector);
            var langId = languageId is > 0 ? languageId.Value : (await _workContext.GetWorkingLanguageAsync())?.Id ?? 0;
            var localized = FindLocalized(entity.Id, langId, typeof(TEntity).Name, property.Name);
            if (!string.IsNullOrEmpty(localized?.LocaleValue) && StoredValue.TryParse(localized.LocaleValue, typeof(TPropType), out var value))
                return (TPropType)value;
            return returnDefaultValue ? keySelector.Compile()(entity) : default;
        }

        /// <summary>
        /// storeId and ensureTwoPublishedLanguages are ignored in this stub: the value is keyed
        /// only by settings type name, property name and language, so every store shares one
        /// localized value per language.
        /// </summary>
        public Task<string> GetLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
            int languageId, int storeId, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true)
            where TSettings : ISettings, new()
        {
            var localized = FindLocalized(0, languageId, typeof(TSettings).Name, StoredValue.Property(keySelector).Name);
            if (!string.IsNullOrEmpty(localized?.LocaleValue))
                return Task.FromResult(localized.LocaleValue);
            return Task.FromResult(returnDefaultValue ? keySelector.Compile()(settings) : null);
        }

        public Task SaveLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
            int languageId, string value) where TSettings : ISettings, new()
        {
            var keyGroup = typeof(TSettings).Name;
            var key = StoredValue.Property(keySelector).Name;
            var localized = FindLocalized(0, languageId, keyGroup, key);
            if (string.IsNullOrEmpty(value))
            {
                if (localized != null)
                    _store.Delete(localized);
            }
            else if (localized == null)
                _store.Insert(new LocalizedProperty { EntityId = 0, LanguageId = languageId, LocaleKeyGroup = keyGroup, LocaleKey = key, LocaleValue = value });
            else
            {
                localized.LocaleValue = value;
                _store.Update(localized);
            }
            return Task.CompletedTask;
        }
    }

    public interface ILanguageService
    {
        Task<Language> GetLanguageByIdAsync(int languageId);
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
    }

    public class LanguageService : ILanguageService
    {
        private readonly NopDataStore _store;

        public LanguageService(NopDataStore store) => _store = store;

        public Task<Language> GetLanguageByIdAsync(int languageId) => Task.FromResult(_store.GetById<Language>(languageId));

        /// <summary>
        /// storeId is ignored in this stub, so hidden filtering is the only filter; nopCommerce
        /// also limits the list to languages mapped to the store when storeId is above 0.
        /// </summary>
        public Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0)
            => Task.FromResult(_store.Query<Language>(q => q.Where(l => showHidden || l.Published).OrderBy(l => l.DisplayOrder).ThenBy(l => l.Id)));
    }
}

namespace Nop.Services.Common
{
    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
    }

    public class AddressService : IAddressService
    {
        private readonly NopDataStore _store;

        public AddressService(NopDataStore store) => _store = store;

        public Task<Address> GetAddressByIdAsync(int addressId) => Task.FromResult(_store.GetById<Address>(addressId));
    }

    public interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
    }

    /// <summary>Attributes keyed by entity type name, entity id, key and store; an empty value removes the attribute.</summary>
    public class GenericAttributeService : IGenericAttributeService
    {
        private readonly NopDataStore _store;

        public GenericAttributeService(NopDataStore store) => _store = store;

        private GenericAttribute Find(BaseEntity entity, string key, int storeId)
        {
            var keyGroup = entity.GetType().Name;
            return _store.GetAll<GenericAttribute>(a => a.EntityId == entity.Id && a.StoreId == storeId
                && string.Equals(a.KeyGroup, keyGroup, StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        }

        public Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
        {
            ArgumentNullException.ThrowIfNull(entity);
            var attribute = Find(entity, key, storeId);
            if (string.IsNullOrEmpty(attribute?.Value) || !StoredValue.TryParse(attribute.Value, typeof(TPropType), out var value))
                return Task.FromResult(defaultValue);
            return Task.FromResult((TPropType)value);
        }

        public Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            ArgumentNullException.ThrowIfNull(entity);
            var text = StoredValue.ToText(value, typeof(TPropType));
            var attribute = Find(entity, key, storeId);
            if (string.IsNullOrEmpty(text))
            {
                if (attribute != null)
                    _store.Delete(attribute);
            }
            else if (attribute == null)
                _store.Insert(new GenericAttribute { EntityId = entity.Id, KeyGroup = entity.GetType().Name, Key = key, Value = text, StoreId = storeId });
            else
            {
                attribute.Value = text;
                _store.Update(attribute);
            }
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
        Task<Customer> GetCustomerByGuidAsync(Guid customerGuid);
        Task<Address> GetCustomerBillingAddressAsync(Customer customer);
        Task<Address> GetCustomerShippingAddressAsync(Customer customer);
    }

    public class CustomerService : ICustomerService
    {
        private readonly NopDataStore _store;

        public CustomerService(NopDataStore store) => _store = store;

        public Task<Customer> GetCustomerByIdAsync(int customerId) => Task.FromResult(_store.GetById<Customer>(customerId));

        public Task<Customer> GetCustomerByGuidAsync(Guid customerGuid)
            => Task.FromResult(customerGuid == Guid.Empty ? null : _store.GetAll<Customer>(c => c.CustomerGuid == customerGuid).FirstOrDefault());

        public Task<Address> GetCustomerBillingAddressAsync(Customer customer)
            => Task.FromResult(customer?.BillingAddressId is int id ? _store.GetById<Address>(id) : null);

        public Task<Address> GetCustomerShippingAddressAsync(Customer customer)
            => Task.FromResult(customer?.ShippingAddressId is int id ? _store.GetById<Address>(id) : null);
    }
}

namespace Nop.Services.Directory
{
    public interface ICountryService
    {
        Task<Country> GetCountryByIdAsync(int countryId);
    }

    public class CountryService : ICountryService
    {
        private readonly NopDataStore _store;

        public CountryService(NopDataStore store) => _store = store;

        public Task<Country> GetCountryByIdAsync(int countryId) => Task.FromResult(_store.GetById<Country>(countryId));
    }

    public interface IStateProvinceService
    {
        Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId);
    }

    public class StateProvinceService : IStateProvinceService
    {
        private readonly NopDataStore _store;

        public StateProvinceService(NopDataStore store) => _store = store;

        public Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId) => Task.FromResult(_store.GetById<StateProvince>(stateProvinceId));
    }

    public interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
        Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
        Task<IList<Currency>> GetAllCurrenciesAsync(bool showHidden = false, int storeId = 0);
        Task<Currency> GetPrimaryStoreCurrencyAsync();
        Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency);
    }

    public class CurrencyService : ICurrencyService
    {
        private readonly NopDataStore _store;
        private readonly CurrencySettings _currencySettings;

        public CurrencyService(NopDataStore store, CurrencySettings currencySettings)
        {
            _store = store;
            _currencySettings = currencySettings;
        }

        public Task<Currency> GetCurrencyByIdAsync(int currencyId) => Task.FromResult(_store.GetById<Currency>(currencyId));

        public Task<Currency> GetCurrencyByCodeAsync(string currencyCode)
            => Task.FromResult(string.IsNullOrEmpty(currencyCode) ? null
                : _store.GetAll<Currency>(c => string.Equals(c.CurrencyCode, currencyCode, StringComparison.OrdinalIgnoreCase)).FirstOrDefault());

        /// <summary>
        /// storeId is ignored in this stub, so only Published is checked; nopCommerce also limits
        /// the list to currencies mapped to the store when storeId is above 0.
        /// </summary>
        public Task<IList<Currency>> GetAllCurrenciesAsync(bool showHidden = false, int storeId = 0)
            => Task.FromResult(_store.Query<Currency>(q => q.Where(c => showHidden || c.Published).OrderBy(c => c.DisplayOrder).ThenBy(c => c.Id)));

        public Task<Currency> GetPrimaryStoreCurrencyAsync() => GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

        public Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency)
        {
            ArgumentNullException.ThrowIfNull(targetCurrency);
            return Task.FromResult(amount * targetCurrency.Rate);
        }
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<IList<Store>> GetAllStoresAsync();
        Task<Store> GetStoreByIdAsync(int storeId);
    }

    public class StoreService : IStoreService
    {
        private readonly NopDataStore _store;

        public StoreService(NopDataStore store) => _store = store;

        public Task<IList<Store>> GetAllStoresAsync() => Task.FromResult(_store.Query<Store>(q => q.OrderBy(s => s.DisplayOrder).ThenBy(s => s.Id)));

        public Task<Store> GetStoreByIdAsync(int storeId) => Task.FromResult(_store.GetById<Store>(storeId));
    }
}

namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
        Task<bool> HasAnyRecurringProductAsync(int[] productIds);
    }

    public class ProductService : IProductService
    {
        private readonly NopDataStore _store;

        public ProductService(NopDataStore store) => _store = store;

        public Task<Product> GetProductByIdAsync(int productId) => Task.FromResult(_store.GetById<Product>(productId));

        public Task<bool> HasAnyRecurringProductAsync(int[] productIds)
            => Task.FromResult(productIds != null && _store.GetAll<Product>(p => productIds.Contains(p.Id) && p.IsRecurring).Any());
    }

    public interface IPriceCalculationService
    {
        Task<decimal> RoundPriceAsync(decimal value, Currency currency = null);
    }

    public class PriceCalculationService : IPriceCalculationService
    {
        /// <summary>
        /// The currency argument is ignored in this stub and every value is rounded to 2 decimals
        /// away from zero, for example 1.005 to 1.01; nopCommerce rounds by the rounding type of
        /// the given currency, or of the working currency when none is given.
        /// </summary>
        public Task<decimal> RoundPriceAsync(decimal value, Currency currency = null)
            => Task.FromResult(Math.Round(value, 2, MidpointRounding.AwayFromZero));
    }

    public interface IPriceFormatter
    {
        Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax);
    }

    /// <summary>Formats in the working currency: with its DisplayLocale ("€12.34") or as "12.34 EUR".</summary>
    public class PriceFormatter : IPriceFormatter
    {
        private readonly IWorkContext _workContext;

        public PriceFormatter(IWorkContext workContext) => _workContext = workContext;

        /// <summary>
        /// showTax is ignored in this stub, so no tax suffix is ever added; nopCommerce appends an
        /// including- or excluding-tax suffix when showTax is set, and also honours the currency's
        /// custom formatting.
        /// </summary>
        public async Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax)
        {
            var amount = Math.Round(price, 2, MidpointRounding.AwayFromZero);
            var currency = await _workContext.GetWorkingCurrencyAsync();
            if (!showCurrency || currency == null)
                return amount.ToString("0.00", CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(currency.DisplayLocale))
                return amount.ToString("C", CultureInfo.GetCultureInfo(currency.DisplayLocale));
            return amount.ToString("0.00", CultureInfo.InvariantCulture) + " " + currency.CurrencyCode;
        }
    }
}

namespace Nop.Services.Tax
{
    /// <summary>No tax: prices come back as they are, with a rate of 0.</summary>
    public interface ITaxService
    {
        Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer);
        Task<(decimal price, decimal taxRate)> GetPaymentMethodAdditionalFeeAsync(decimal price, bool includingTax, Customer customer);
    }

    public class TaxService : ITaxService
    {
        /// <summary>
        /// This stub returns the price unchanged with a rate of 0 whatever includingTax and
        /// customer are; nopCommerce works out the rate from the product's tax category, the
        /// customer and the tax settings.
        /// </summary>
        public Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer)
            => Task.FromResult((price, 0m));

        public Task<(decimal price, decimal taxRate)> GetPaymentMethodAdditionalFeeAsync(decimal price, bool includingTax, Customer customer)
            => Task.FromResult((price, 0m));
    }
}

namespace Nop.Services.Shipping
{
    /// <summary>Flat-rate shipping: ShippingSettings.FlatShippingRate when the cart requires shipping, else 0.</summary>
    public interface IShippingService
    {
        Task<decimal> GetShippingRateAsync(IList<ShoppingCartItem> cart);
    }

    public class ShippingService : IShippingService
    {
        private readonly Orders.IShoppingCartService _shoppingCartService;
        private readonly ShippingSettings _shippingSettings;

        public ShippingService(Orders.IShoppingCartService shoppingCartService, ShippingSettings shippingSettings)
        {
            _shoppingCartService = shoppingCartService;
            _shippingSettings = shippingSettings;
        }

        public async Task<decimal> GetShippingRateAsync(IList<ShoppingCartItem> cart)
            => await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart) ? _shippingSettings.FlatShippingRate : 0m;
    }
}

namespace Nop.Services.Discounts
{
    public interface IDiscountService
    {
    }
}

namespace Nop.Services.Helpers
{
    public interface IDateTimeHelper
    {
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task WarningAsync(string message, Exception exception = null, Customer customer = null);
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
    }

    /// <summary>Appends Log entries (level, message, exception text) to the data store.</summary>
    public class DefaultLogger : ILogger
    {
        private readonly NopDataStore _store;

        public DefaultLogger(NopDataStore store) => _store = store;

        /// <summary>
        /// Unlike nopCommerce's logger, this stub records no IP address, page URL or referrer and
        /// applies no ignore-word filter, so every call adds one row.
        /// </summary>
        private Task InsertAsync(LogLevel level, string message, Exception exception, Customer customer)
        {
            _store.Insert(new Log
            {
                LogLevel = level,
                ShortMessage = message,
                FullMessage = exception?.ToString(),
                CustomerId = customer?.Id,
                CreatedOnUtc = DateTime.UtcNow
            });
            return Task.CompletedTask;
        }

        public Task WarningAsync(string message, Exception exception = null, Customer customer = null)
            => InsertAsync(LogLevel.Warning, message, exception, customer);

        public Task ErrorAsync(string message, Exception exception = null, Customer customer = null)
            => InsertAsync(LogLevel.Error, message, exception, customer);
    }
}

namespace Nop.Services.Messages
{
    public enum NotifyType
    {
        Success,
        Error,
        Warning
    }

    public class NotifyData
    {
        public NotifyType Type { get; set; }
        public string Message { get; set; }
        public bool Encode { get; set; }
    }

    public static class NopNotificationDefaults
    {
        /// <summary>TempData key of the notifications: a JSON list of NotifyData.</summary>
        public const string TempDataKey = "nop.notifications";
    }

    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void WarningNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
    }

    /// <summary>Keeps notifications in the request's TempData (so they survive a redirect).</summary>
    public class NotificationService : INotificationService
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public NotificationService(IHttpContextAccessor httpContextAccessor) => _httpContextAccessor = httpContextAccessor;

        private void Notify(NotifyType type, string message, bool encode)
        {
            // This stub HTML-encodes the message before storing it and also keeps Encode set;
            // nopCommerce stores the message as given and leaves encoding to the view by the
            // Encode flag.
            var data = new NotifyData { Type = type, Message = encode ? WebUtility.HtmlEncode(message) : message, Encode = encode };

            var httpContext = _httpContextAccessor.HttpContext;
            var tempData = httpContext?.RequestServices?.GetService<ITempDataDictionaryFactory>()?.GetTempData(httpContext);
            if (tempData == null)
                return;
            var list = tempData.Peek(NopNotificationDefaults.TempDataKey) is string json
                ? JsonConvert.DeserializeObject<List<NotifyData>>(json) ?? new List<NotifyData>()
                : new List<NotifyData>();
            list.Add(data);
            tempData[NopNotificationDefaults.TempDataKey] = JsonConvert.SerializeObject(list);
        }

        public void SuccessNotification(string message, bool encode = true) => Notify(NotifyType.Success, message, encode);
        public void WarningNotification(string message, bool encode = true) => Notify(NotifyType.Warning, message, encode);
        public void ErrorNotification(string message, bool encode = true) => Notify(NotifyType.Error, message, encode);
    }
}

namespace Nop.Services.Security
{
    public static class StandardPermission
    {
        public static class Configuration
        {
            public const string MANAGE_PAYMENT_METHODS = "Configuration.ManagePaymentMethods";
        }
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }
}
