// Stands in for the nopCommerce host: Nop.Web.Framework and Nop.Web (contexts, base controllers, attributes, models, routing, themes, registration).
using System.ComponentModel;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Http;
using Nop.Core.Http.Extensions;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Discounts;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Framework.Themes;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
    }

    /// <summary>
    /// Current customer: the one set in this scope, else the customer whose id is in the session under
    /// <see cref="CustomerIdSessionKey"/>, else the first customer. Language: the first published language.
    /// Currency: the customer's "CurrencyId" attribute, else the primary store currency.
    /// </summary>
    public class WebWorkContext : IWorkContext
    {
        public const string CustomerIdSessionKey = "nop.customer.id";

        private readonly NopDataStore _store;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly ILanguageService _languageService;
        private readonly ISettingService _settingService;
        private Customer _customer;

        public WebWorkContext(NopDataStore store, IHttpContextAccessor httpContextAccessor, IGenericAttributeService genericAttributeService,
            ILanguageService languageService, ISettingService settingService)
        {
            _store = store;
            _httpContextAccessor = httpContextAccessor;
            _genericAttributeService = genericAttributeService;
            _languageService = languageService;
            _settingService = settingService;
        }

        public async Task<Customer> GetCurrentCustomerAsync()
        {
            if (_customer != null)
                return _customer;
            var session = _httpContextAccessor.HttpContext?.Features.Get<ISessionFeature>()?.Session;
            var customerId = session == null ? 0 : await session.GetAsync<int>(CustomerIdSessionKey);
            // When there is no customer id in the session, this stub takes the first customer that
            // is not deleted, or null when there is none. nopCommerce instead finds the customer
            // from its guest cookie and creates a new guest customer when none is found.
            _customer = (customerId > 0 ? _store.GetById<Customer>(customerId) : null)
                ?? _store.Query<Customer>(q => q.Where(c => !c.Deleted).OrderBy(c => c.Id)).FirstOrDefault();
            return _customer;
        }

        public Task SetCurrentCustomerAsync(Customer customer = null)
        {
            _customer = customer;
            return Task.CompletedTask;
        }

        /// <summary>
        /// This stub ignores the customer and the request and takes the first language, falling
        /// back to hidden ones. nopCommerce works the language out from the URL, the customer's
        /// saved language or the store default.
        /// </summary>
        public async Task<Language> GetWorkingLanguageAsync()
            => (await _languageService.GetAllLanguagesAsync()).FirstOrDefault() ?? (await _languageService.GetAllLanguagesAsync(true)).FirstOrDefault();

        public async Task<Currency> GetWorkingCurrencyAsync()
        {
            var customer = await GetCurrentCustomerAsync();
            var currencyId = customer == null ? 0 : await _genericAttributeService.GetAttributeAsync<int>(customer, NopCustomerDefaults.CurrencyIdAttribute);
            var currency = currencyId > 0 ? _store.GetById<Currency>(currencyId) : null;
            return currency ?? _store.GetById<Currency>((await _settingService.LoadSettingAsync<CurrencySettings>()).PrimaryStoreCurrencyId);
        }
    }

    /// <summary>Current store: the store whose Url host is the request host, else the first store.</summary>
    public class WebStoreContext : IStoreContext
    {
        private readonly NopDataStore _store;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ISettingService _settingService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IServiceProvider _serviceProvider;

        public WebStoreContext(NopDataStore store, IHttpContextAccessor httpContextAccessor, ISettingService settingService,
            IGenericAttributeService genericAttributeService, IServiceProvider serviceProvider)
        {
            _store = store;
            _httpContextAccessor = httpContextAccessor;
            _settingService = settingService;
            _genericAttributeService = genericAttributeService;
            _serviceProvider = serviceProvider;
        }

        public Task<Store> GetCurrentStoreAsync()
        {
            var stores = _store.Query<Store>(q => q.OrderBy(s => s.DisplayOrder).ThenBy(s => s.Id));
            var host = _httpContextAccessor.HttpContext?.Request.Host.Host;
            var match = string.IsNullOrEmpty(host) ? null : stores.FirstOrDefault(s =>
                Uri.TryCreate(s.Url, UriKind.Absolute, out var url) && string.Equals(url.Host, host, StringComparison.OrdinalIgnoreCase));
            return Task.FromResult(match ?? stores.FirstOrDefault());
        }

        public async Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            if (_store.GetAll<Store>().Count < 2)
                return 0;
            var customer = await _serviceProvider.GetRequiredService<IWorkContext>().GetCurrentCustomerAsync();
            return customer == null ? 0
                : await _genericAttributeService.GetAttributeAsync<int>(customer, NopCustomerDefaults.AdminAreaStoreScopeConfigurationAttribute);
        }

        public int PrimaryStoreCurrencyId => _settingService.LoadSettingAsync<CurrencySettings>().GetAwaiter().GetResult().PrimaryStoreCurrencyId;
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel
    {
        public Dictionary<string, string> CustomProperties { get; set; } = new();
    }

    public interface ILocalizedLocaleModel
    {
        int LanguageId { get; set; }
    }

    public interface ILocalizedModel<TLocalizedModel>
    {
        IList<TLocalizedModel> Locales { get; set; }
    }
}

namespace Nop.Web.Framework.Models.Extensions
{
    /// <summary>(The plugin imports this namespace only.)</summary>
    public static class ModelExtensions
    {
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>Display name from a locale resource key (the key itself when no resource is installed).</summary>
    public sealed class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey) => ResourceKey = resourceKey;

        public string ResourceKey { get; }

        public override string DisplayName
        {
            get
            {
                try
                {
                    var localizationService = EngineContext.Current.ServiceProvider == null ? null : EngineContext.Current.Resolve<ILocalizationService>();
                    return localizationService?.GetResourceAsync(ResourceKey).GetAwaiter().GetResult() ?? ResourceKey;
                }
                catch (Exception)
                {
                    return ResourceKey;
                }
            }
        }
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Permission check; sign-in is not rebuilt here, so everything is allowed.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CheckPermissionAttribute : Attribute
    {
        /// <summary>
        /// This only records the permission name; it is not a filter here, so no action is ever
        /// blocked. In nopCommerce it is a filter attribute that denies access when the current
        /// customer lacks the permission.
        /// </summary>
        public CheckPermissionAttribute(string permissionSystemName) => PermissionSystemName = permissionSystemName;

        public string PermissionSystemName { get; }
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }

    public abstract class BaseRouteProvider
    {
        /// <summary>No SEO-friendly language URLs: the pattern is empty.</summary>
        protected string GetLanguageRoutePattern() => string.Empty;
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BaseController : Controller
    {
        public virtual JsonResult ErrorJson(object error) => Json(new { error });

        protected virtual async Task AddLocalesAsync<TLocalizedModelLocal>(ILanguageService languageService,
            IList<TLocalizedModelLocal> locales, Func<TLocalizedModelLocal, int, Task> configure)
            where TLocalizedModelLocal : Models.ILocalizedLocaleModel, new()
        {
            foreach (var language in await languageService.GetAllLanguagesAsync(true))
            {
                var locale = new TLocalizedModelLocal { LanguageId = language.Id };
                if (configure != null)
                    await configure(locale, locale.LanguageId);
                locales.Add(locale);
            }
        }
    }

    public abstract class BasePublicController : BaseController
    {
    }

    public abstract class BasePluginController : BaseController
    {
    }

    public abstract class BasePaymentController : BasePluginController
    {
    }

    /// <summary>Selects the action only for a POST whose form contains one of the names.</summary>
    public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        private readonly string[] _submitButtonNames;

        public FormValueRequiredAttribute(params string[] submitButtonNames) => _submitButtonNames = submitButtonNames ?? Array.Empty<string>();

        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            if (!HttpMethods.IsPost(request.Method) || !request.HasFormContentType)
                return false;
            return _submitButtonNames.Any(name => request.Form.Keys.Any(key => string.Equals(key, name, StringComparison.InvariantCultureIgnoreCase)));
        }
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent
    {
    }
}

namespace Nop.Web.Framework.Infrastructure
{
    public static class PublicWidgetZones
    {
        public const string BodyEndHtmlTagBefore = "body_end_html_tag_before";
    }
}

namespace Nop.Web.Framework.Themes
{
    public interface IThemeContext
    {
        Task<string> GetWorkingThemeNameAsync();
    }

    public class ThemeContext : IThemeContext
    {
        /// <summary>
        /// This always returns a fixed theme name. nopCommerce takes the theme from the customer's
        /// choice, when customers may choose, or from the store's theme settings.
        /// </summary>
        public Task<string> GetWorkingThemeNameAsync() => Task.FromResult("DefaultClean");
    }
}

namespace Nop.Web.Framework.Infrastructure.Extensions
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the host stand-in: the data store (singleton), the cache, the contexts and services (scoped),
        /// every ISettings class of the given and loaded assemblies (scoped, loaded for the current store),
        /// IHttpContextAccessor, the session and the default HttpClient.
        /// </summary>
        public static IServiceCollection AddNopHost(this IServiceCollection services, params Assembly[] settingsAssemblies)
        {
            services.AddHttpContextAccessor();
            services.AddDistributedMemoryCache();
            services.AddSession();
            services.AddHttpClient(NopHttpDefaults.DefaultHttpClient);

            services.AddSingleton<NopDataStore>();
            services.AddSingleton<MemoryCacheManager>();
            services.AddSingleton<IStaticCacheManager>(sp => sp.GetRequiredService<MemoryCacheManager>());
            services.AddSingleton<ICacheKeyService>(sp => sp.GetRequiredService<MemoryCacheManager>());
            services.AddSingleton<INopFileProvider, NopFileProvider>();
            services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));

            services.AddScoped<IWorkContext, WebWorkContext>();
            services.AddScoped<IStoreContext, WebStoreContext>();
            services.AddScoped<IWebHelper, WebHelper>();
            services.AddScoped<IThemeContext, ThemeContext>();

            services.AddScoped<ISettingService, SettingService>();
            services.AddScoped<ILocalizationService, LocalizationService>();
            services.AddScoped<ILanguageService, LanguageService>();
            services.AddScoped<IAddressService, AddressService>();
            services.AddScoped<IGenericAttributeService, GenericAttributeService>();
            services.AddScoped<ICustomerService, CustomerService>();
            services.AddScoped<ICountryService, CountryService>();
            services.AddScoped<IStateProvinceService, StateProvinceService>();
            services.AddScoped<ICurrencyService, CurrencyService>();
            services.AddScoped<IStoreService, StoreService>();
            services.AddScoped<IProductService, ProductService>();
            services.AddScoped<IPriceCalculationService, PriceCalculationService>();
            services.AddScoped<IPriceFormatter, PriceFormatter>();
            services.AddScoped<ITaxService, TaxService>();
            services.AddScoped<IShippingService, ShippingService>();
            services.AddScoped<ILogger, DefaultLogger>();
            services.AddScoped<INotificationService, NotificationService>();
            services.AddScoped<IShoppingCartService, ShoppingCartService>();
            services.AddScoped<IOrderTotalCalculationService, OrderTotalCalculationService>();
            services.AddScoped<IOrderService, OrderService>();
            services.AddScoped<IGiftCardService, GiftCardService>();
            services.AddScoped<IRewardPointService, RewardPointService>();
            services.AddScoped<IOrderProcessingService, OrderProcessingService>();
            services.AddScoped<IPaymentPluginManager, PaymentPluginManager>();
            services.AddScoped<IPaymentService, PaymentService>();

            var nop = typeof(ISettings).Assembly;
            var settingsTypes = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && a.GetReferencedAssemblies().Any(n => n.Name == nop.GetName().Name))
                .Concat(settingsAssemblies ?? Array.Empty<Assembly>()).Append(nop).Distinct()
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .Where(t => t.IsClass && !t.IsAbstract && typeof(ISettings).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null);
            foreach (var type in settingsTypes)
                services.TryAddScoped(type, sp =>
                {
                    var store = sp.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult();
                    return ((SettingService)sp.GetRequiredService<ISettingService>()).LoadSetting(type, store?.Id ?? 0);
                });

            return services;
        }
    }
}

namespace Nop.Web
{
    /// <summary>Names of the host's routes that the plugin redirects to.</summary>
    public static class NopRouteNames
    {
        public static class Standard
        {
            public const string CheckoutCart = "ShoppingCart";
            public const string CheckoutPaymentMethod = "CheckoutPaymentMethod";
        }
    }
}

namespace Nop.Web.Infrastructure
{
    /// <summary>The host's own routes: the cart and the checkout payment method page (served by the host's ShoppingCart and Checkout controllers).</summary>
    public class RouteProvider : BaseRouteProvider, IRouteProvider
    {
        public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
        {
            var pattern = GetLanguageRoutePattern();
            endpointRouteBuilder.MapControllerRoute(NopRouteNames.Standard.CheckoutCart, $"{pattern}cart", new { controller = "ShoppingCart", action = "Cart" });
            endpointRouteBuilder.MapControllerRoute(NopRouteNames.Standard.CheckoutPaymentMethod, $"{pattern}checkout/paymentmethod", new { controller = "Checkout", action = "SelectPaymentMethod" });
        }

        public int Priority => 0;
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area(Nop.Web.Framework.AreaNames.ADMIN)]
    public abstract class BaseAdminController : Nop.Web.Framework.Controllers.BaseController
    {
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel
    {
        Pass,
        Recommendation,
        CopyrightRemovalKey,
        Warning,
        Fail
    }

    public record SystemWarningModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    public class SystemWarningCreatedEvent
    {
        public SystemWarningCreatedEvent() => SystemWarnings = new List<SystemWarningModel>();

        public IList<SystemWarningModel> SystemWarnings { get; }
    }
}
