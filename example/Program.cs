// The example host: does nopCommerce's part for the plugin on 127.0.0.1, and no more.
using MelveVo.Plugin.Payments.WorldlinePayment;
using MelveVo.Plugin.Payments.WorldlinePayment.Infrastructure;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.FileProviders;
using Newtonsoft.Json;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework.Infrastructure.Extensions;
using Nop.Web.Framework.Mvc.Routing;

namespace Example;

/// <summary>
/// Build wires the services and routes and seeds the data; Main then installs the plugin and starts
/// serving.
/// </summary>
public static class Program
{
    /// <summary>
    /// Used when configuration gives no "urls"; the seeded store gets the same address.
    /// </summary>
    public const string DefaultUrl = "http://127.0.0.1:5080";

    public static async Task Main(string[] args)
    {
        var app = Build(args);
        // The install runs before the server starts, so the plugin's resources exist before the
        // first request.
        await InstallAsync(app);
        await app.RunAsync();
    }

    /// <summary>Wires the host: stand-in services, the plugin's start, the processor, MVC with the plugin's views and routes.</summary>
    public static WebApplication Build(string[] args)
    {
        // The content root is the output folder, where the plugin folder and its views sit beside
        // the binaries.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ApplicationName = typeof(Program).Assembly.GetName().Name, ContentRootPath = AppContext.BaseDirectory });
        var url = builder.Configuration["urls"] ?? DefaultUrl;
        builder.WebHost.UseUrls(url);

        var pluginFolder = Path.Combine(AppContext.BaseDirectory, "Plugins", "MelveVo.Payments.WorldlinePayment");
        builder.Services.AddNopHost(typeof(WorldlinePaymentProcessor).Assembly);
        // The plugin's own startup registers its services into the host's collection.
        new NopStartup().ConfigureServices(builder.Services, builder.Configuration);
        // The descriptor is read once from the plugin folder's plugin.json and shared as a
        // singleton.
        builder.Services.AddSingleton(JsonConvert.DeserializeObject<PluginDescriptor>(File.ReadAllText(Path.Combine(pluginFolder, "plugin.json"))));
        builder.Services.AddScoped(sp =>
        {
            // The processor is built per scope from the container. The descriptor is assigned
            // after construction, so it is not available inside the constructor.
            var processor = ActivatorUtilities.CreateInstance<WorldlinePaymentProcessor>(sp);
            processor.PluginDescriptor = sp.GetRequiredService<PluginDescriptor>();
            return processor;
        });
        // Both interfaces resolve to the scope's single processor, so one request sees the same
        // instance through either interface.
        builder.Services.AddScoped<IPaymentMethod>(sp => sp.GetRequiredService<WorldlinePaymentProcessor>());
        builder.Services.AddScoped<IWidgetPlugin>(sp => sp.GetRequiredService<WorldlinePaymentProcessor>());
        // This is the consumer that the system warnings page publishes its event to.
        builder.Services.AddScoped<IConsumer<SystemWarningCreatedEvent>, SystemWarningCreatedEventConsumer>();
        builder.Services.AddSingleton<IActionContextAccessor, ActionContextAccessor>();
        // Non-nullable reference properties are not made required by model validation. Runtime
        // compilation reads views from the output folder, which holds the plugin's views.
        builder.Services.AddControllersWithViews(options => options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true)
            .AddApplicationPart(typeof(WorldlinePaymentProcessor).Assembly)
            .AddRazorRuntimeCompilation(options => options.FileProviders.Add(new PhysicalFileProvider(AppContext.BaseDirectory)));

        var app = builder.Build();
        // Set before any request, so code that resolves services through EngineContext.Current, as
        // the locale resource installer does, finds this container.
        EngineContext.Current.Initialize(app.Services);
        app.UseSession();
        app.UseRouting();
        // Providers with a higher Priority register their routes first.
        foreach (var routeProvider in new IRouteProvider[] { new RouteProvider(), new Nop.Web.Infrastructure.RouteProvider() }.OrderByDescending(provider => provider.Priority))
            routeProvider.RegisterRoutes(app);
        // The plugin's payment result route name points at the order page, so every redirect made
        // by that name, from the plugin or from these controllers, lands on Checkout/Completed.
        app.MapControllerRoute(WorldlineDefaults.ProcessPaymentResult, "checkout/completed/{orderId}", new { controller = "Checkout", action = "Completed" });
        app.MapControllerRoute("areaRoute", "{area:exists}/{controller}/{action=Index}/{id?}");
        app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");

        // Seeding runs after the build because it reads the data store from the built container.
        Seed(app.Services, url);
        return app;
    }

    /// <summary>One store at the host's address, EUR and USD, a language with the host's text the plugin shows, a few countries, a customer with a billing address, two products and a cart.</summary>
    private static void Seed(IServiceProvider services, string url)
    {
        var db = services.GetRequiredService<NopDataStore>();
        var store = db.Insert(new Store { Name = "Example store", Url = url.TrimEnd('/') + "/" });
        var eur = db.Insert(new Currency { Name = "Euro", CurrencyCode = "EUR", Rate = 1m, RoundingType = RoundingType.Rounding001 });
        // EUR becomes the primary store currency at rate 1, so USD at 1.1 turns 10 EUR into 11
        // USD.
        db.Insert(new Currency { Name = "US Dollar", CurrencyCode = "USD", Rate = 1.1m, RoundingType = RoundingType.Rounding001 });
        var english = db.Insert(new Language { Name = "English", LanguageCulture = "en-US", UniqueSeoCode = "en" });
        // The only host text the plugin shows is seeded for the English language.
        db.Insert(new LocaleStringResource { LanguageId = english.Id, ResourceName = NopLocaleResourceNames.Payments.Configuration.Updated, ResourceValue = "The configuration has been updated successfully." });
        var nl = db.Insert(new Country { Name = "Netherlands", TwoLetterIsoCode = "NL", ThreeLetterIsoCode = "NLD" });
        db.Insert(new Country { Name = "Germany", TwoLetterIsoCode = "DE", ThreeLetterIsoCode = "DEU" });
        db.Insert(new Country { Name = "United States", TwoLetterIsoCode = "US", ThreeLetterIsoCode = "USA" });
        var address = db.Insert(new Address { FirstName = "Anna", LastName = "de Vries", Email = "anna@example.com", CountryId = nl.Id, City = "Utrecht", Address1 = "Oudegracht 1", ZipPostalCode = "3511 AA", PhoneNumber = "+31301234567" });
        // Billing and shipping use the same address.
        var customer = db.Insert(new Customer { Email = "anna@example.com", Username = "anna", BillingAddressId = address.Id, ShippingAddressId = address.Id });
        var mug = db.Insert(new Product { Name = "Coffee mug", Sku = "MUG-1", Price = 12.50m, IsShipEnabled = true });
        db.Insert(new Product { Name = "Coffee subscription", Sku = "SUB-1", Price = 20m, IsRecurring = true });
        // The seeded cart holds two mugs at 12.50, which is 25.00 of products.
        db.Insert(new ShoppingCartItem { StoreId = store.Id, CustomerId = customer.Id, ProductId = mug.Id, Quantity = 2 });

        // The settings service is resolved in its own scope, and the save is awaited synchronously
        // because Seed is synchronous.
        using var scope = services.CreateScope();
        scope.ServiceProvider.GetRequiredService<ISettingService>().SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = eur.Id }).GetAwaiter().GetResult();
    }

    /// <summary>Installs the plugin, as the host does when an administrator installs it.</summary>
    public static async Task InstallAsync(WebApplication app)
    {
        // The processor is scoped, so it is resolved inside a scope created just for the install.
        using var scope = app.Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<WorldlinePaymentProcessor>().InstallAsync();
    }
}
