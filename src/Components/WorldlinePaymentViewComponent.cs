/*
 * Builds the payment-info model that the Worldline payment view renders during checkout.
 * InvokeAsync loads per-store settings and runs a chain of early-exit checks (license status,
 * configuration, order mode, cart, totals, billing address); each failure adds a warning and
 * renders the same view. When the checks pass, it asks the payment manager which products can pay
 * for the cart. For direct checkout, FillCardDataAsync turns those products into selectable
 * methods and requests a hosted tokenization URL. GetRedirectionTipAsync supplies the text shown
 * above the buttons on every path that reaches it.
 */
using System.Net;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;
using MelveVo.Plugin.Payments.WorldlinePayment.Helpers;
using MelveVo.Plugin.Payments.WorldlinePayment.Models;
using MelveVo.Plugin.Payments.WorldlinePayment.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Web.Framework.Components;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Components;

/// <summary>
/// Payment info view component for WorldlinePayment plugin.
/// </summary>
[ViewComponent(Name = "WorldlinePayment")]
public class WorldlinePaymentViewComponent : NopViewComponent
{
    private readonly IWorldlinePaymentManager _worldlinePaymentManager;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly ICurrencyService _currencyService;
    private readonly ICustomerService _customerService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly ILocalizationService _localizationService;
    private readonly IPriceFormatter _priceFormatter;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _logger;
    private readonly Nop.Core.Domain.Orders.OrderSettings _orderSettings;
    private readonly WorldlinePaymentSettings _worldlinePaymentSettings;
    private readonly MelveVo.Plugin.Payments.WorldlinePayment.TestDataPlugin _vsn;
    /// <summary>
    /// Copied once in the constructor from the injected settings, not from the per-store settings
    /// loaded in InvokeAsync, so debug output follows the injected instance.
    /// </summary>
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;

    public WorldlinePaymentViewComponent(IWorldlinePaymentManager worldlinePaymentManager,
        IOrderTotalCalculationService orderTotalCalculationService,
        IShoppingCartService shoppingCartService,
        ICurrencyService currencyService,
        ICustomerService customerService,
        IOrderProcessingService orderProcessingService,
        ILocalizationService localizationService,
        IPriceFormatter priceFormatter,
        IWorkContext workContext,
        IStoreContext storeContext,
        IWebHelper webHelper,
        ILogger logger,
        Nop.Core.Domain.Orders.OrderSettings orderSettings,
        WorldlinePaymentSettings worldlinePaymentSettings,
        MelveVo.Plugin.Payments.WorldlinePayment.TestDataPlugin vsn,
        ZENDATRALogger zendatraLogger)
    {
        _worldlinePaymentManager = worldlinePaymentManager;
        _orderTotalCalculationService = orderTotalCalculationService;
        _shoppingCartService = shoppingCartService;
        _currencyService = currencyService;
        _customerService = customerService;
        _orderProcessingService = orderProcessingService;
        _localizationService = localizationService;
        _priceFormatter = priceFormatter;
        _workContext = workContext;
        _storeContext = storeContext;
        _webHelper = webHelper;
        _logger = logger;
        _orderSettings = orderSettings;
        _worldlinePaymentSettings = worldlinePaymentSettings;
        _vsn = vsn;
        _showDebugInfo = worldlinePaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;

    }
    /// <summary>
    /// Writes only when the debug flag is on and a logger was injected; otherwise the message is
    /// dropped silently.
    /// </summary>
    private async Task LogDebugAsync(string message)
    {
        if (_showDebugInfo && _zendatraLogger != null)
            await _zendatraLogger.LogMessageAsync(message);
    }

    public async Task<IViewComponentResult> InvokeAsync()
    {
                var store = await _storeContext.GetCurrentStoreAsync();
        // These per-store settings drive every decision below; only the debug flag comes from
        // elsewhere.
        var settings = await _worldlinePaymentManager.LoadSettingsAsync(store.Id);
        var model = new PaymentInfoModel
        {
            CreateOrderMode = settings.CreateOrderMode,
            PaymentFlow = settings.PaymentFlow
        };

        // One view path serves every return, so warning-only models and fully populated models
        // share the same template.
        var viewPath = await ResolveViewPathHelper.GetViewPathAsync("Components/WorldlinePayment/Default.cshtml");

        var licenseStatus = LicenseStatus.Registered;
        try { licenseStatus = await _vsn.GetLicenseStatusAsync(); }
        catch (Exception licEx)
        {
            try { await _logger.ErrorAsync(licEx.Message, licEx); } catch { /* logging optional */ }
            licenseStatus = LicenseStatus.Registered; // fail open if check throws
        }

        // Only these two statuses block payment; any other status, including the fallback after a
        // failed check, continues to the configuration check.
        if (licenseStatus == LicenseStatus.Expired || licenseStatus == LicenseStatus.TrialExpired)
        {
            model.Warnings.Add(await _vsn.GetMessageAboutLicenceAsync());
            return View(viewPath, model);
        }

        if (!_worldlinePaymentManager.IsConfigured(settings))
        {
            model.Warnings.Add(await _localizationService.GetResourceAsync("Plugins.Worldline.Settings.NotConfigured"));
            return View(viewPath, model);
        }

        var directCheckout = settings.PaymentFlow == PaymentFlow.DirectCheckout;

        // In redirect flow with the order created before payment, the cart, totals and
        // availability are never examined, and the model carries only the redirect tip.
        if (!directCheckout && settings.CreateOrderMode == CreateOrderMode.BeforePayment)
        {
            model.RedirectionTip = await GetRedirectionTipAsync(settings, store.Id, false);
            return View(viewPath, model);
        }

        var customer = await _workContext.GetCurrentCustomerAsync();
        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
        if (!cart.Any())
        {
            model.Warnings.Add(await _localizationService.GetResourceAsync("Plugins.Worldline.Payment.EmptyCart"));
            return View(viewPath, model);
        }

        var workingCurrency = await _workContext.GetWorkingCurrencyAsync();

        // Only the first element of the tuple is used; a null total means the cart total could not
        // be computed.
        var (orderTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
        if (!orderTotal.HasValue)
        {
            model.Warnings.Add(await _localizationService.GetResourceAsync("Plugins.Worldline.Payment.OrderTotalNotAvailable"));
            return View(viewPath, model);
        }

        // This check and the next two do not return, so warnings accumulate and the customer sees
        // every unmet requirement together before the return below.
        if (!await _orderProcessingService.ValidateMinOrderSubtotalAmountAsync(cart))
        {
            // The configured minimum is held in the primary store currency, so it is converted to
            // the customer's working currency before being formatted into the message.
            var minOrderSubtotalAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderSubtotalAmount, workingCurrency);
            model.Warnings.Add(string.Format(await _localizationService.GetResourceAsync("Checkout.MinOrderSubtotalAmount"), await _priceFormatter.FormatPriceAsync(minOrderSubtotalAmount, true, false)));
        }

        if (!await _orderProcessingService.ValidateMinOrderTotalAmountAsync(cart))
        {
            var minOrderTotalAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderTotalAmount, workingCurrency);
            model.Warnings.Add(string.Format(await _localizationService.GetResourceAsync("Checkout.MinOrderTotalAmount"), await _priceFormatter.FormatPriceAsync(minOrderTotalAmount, true, false)));
        }

        if (await _customerService.GetCustomerBillingAddressAsync(customer) is null)
            model.Warnings.Add(await _localizationService.GetResourceAsync("Plugins.Worldline.Payment.BillingAddressRequired"));

        if (model.Warnings.Any())
            return View(viewPath, model);

        WorldlineProductAvailability availability;
        try
        {
            // A failure here is logged and replaced by a fresh default availability, so rendering
            // continues to the NothingToPayWith check instead of throwing.
            availability = await _worldlinePaymentManager.GetProductAvailabilityForCartAsync(settings, cart, customer);
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"{WorldlineDefaults.PluginName}: Error getting product availability for order. " + ex.Message, ex);
            availability = new WorldlineProductAvailability();
        }

        if (availability.NothingToPayWith)
        {
            // The availability's currency code is inserted into the localized message.
            model.Warnings.Add(string.Format(await _localizationService.GetResourceAsync("Plugins.Worldline.Payment.NoProductsAvailable"), availability.CurrencyCode));
            return View(viewPath, model);
        }

        // Card data is built only for direct checkout, from products the settings enable; a
        // product with a null id is checked as id 0.
        if (directCheckout)
            await FillCardDataAsync(model, settings, availability.Products.Where(product => _worldlinePaymentManager.IsMethodEnabled(settings, product.Id ?? 0)).ToList());

        // GetRedirectionTipAsync uses the stored custom tip only when this flag matches the
        // configured flow.
        model.RedirectionTip = await GetRedirectionTipAsync(settings, store.Id, model.IsDirect);

        // The start URL is only set when the order is created after payment; it is absolute and
        // uses the current request's protocol.
        if (settings.CreateOrderMode == CreateOrderMode.AfterPayment)
            model.StartPaymentUrl = Url.RouteUrl(WorldlineDefaults.StartPaymentRoute, null, _webHelper.GetCurrentRequestProtocol());

        // UseCardFields is true only when FillCardDataAsync obtained a tokenization URL, so the
        // client log route is exposed only alongside hosted card fields.
        if (_showDebugInfo && model.UseCardFields)
        {
            model.ClientLogUrl = Url.RouteUrl(WorldlineDefaults.ClientLogRoute, null, _webHelper.GetCurrentRequestProtocol());
        }
        // A missing controller value or any exception while reading it leaves an empty string,
        // which does not match and therefore marks the model as rendered outside the checkout
        // controller.
        var controller = "";
        try
        {
            controller = (string)ViewContext.RouteData.Values["controller"] ?? "";
        }
        catch { controller = ""; }
        // The comparison ignores case, so "Checkout" and "checkout" both leave
        // ExternalCheckoutPlugin unset.
        if (!controller.Equals("checkout", StringComparison.InvariantCultureIgnoreCase))
        {
            model.ExternalCheckoutPlugin = true;
        }
        if (_showDebugInfo)
            await LogDebugAsync($@"ViewComponent controller={controller}; 
PaymentFlow={settings.PaymentFlow}; CreateOrderMode={settings.CreateOrderMode}; 
startPaymentURL={model.StartPaymentUrl}; 
orderTotal={orderTotal}; 
model.Methods.Count::= {model.Methods.Count}");
        return View(viewPath, model);
    }


    /// <summary>
    /// Builds the text shown above the payment buttons: the stored override when it
    /// applies to the configured flow, otherwise the localized default wrapped in markup.
    /// </summary>
    private async Task<string> GetRedirectionTipAsync(WorldlinePaymentSettings settings, int storeId, bool direct)
    {
        string custom = null;
        // The custom tip is read only when the requested mode matches the configured flow. For
        // example, with DirectCheckout configured and direct false, it is skipped and the Redirect
        // resource is used.
        if (direct == (settings.PaymentFlow == PaymentFlow.DirectCheckout))
        {
            var language = await _workContext.GetWorkingLanguageAsync();
            custom = await _localizationService.GetLocalizedSettingAsync(settings,
                x => x.RedirectionTip, language.Id, storeId, returnDefaultValue: true);
        }

        // A custom tip is returned as stored, without encoding or wrapping.
        if (!string.IsNullOrWhiteSpace(custom))
            return custom;

        var resourceName = direct
            ? "Plugins.Worldline.RedirectionTip.Direct"
            : "Plugins.Worldline.RedirectionTip.Redirect";

        var fallback = await _localizationService.GetResourceAsync(resourceName);

        // The fallback resource is HTML-encoded and wrapped in a centered div; a blank resource
        // yields an empty string, so no empty wrapper is rendered.
        return string.IsNullOrWhiteSpace(fallback)
            ? string.Empty
            : "<div class=\"text-center text-muted payment-method-description\">" + WebUtility.HtmlEncode(fallback) + "</div>";
    }

    /// <summary>
    /// Collapses all card products into one method entry carrying their logos and adds each
    /// non-card product as its own entry. It then requests hosted tokenization for the card product
    /// ids and records whether card fields can be shown.
    /// </summary>
    private async Task FillCardDataAsync(PaymentInfoModel model, WorldlinePaymentSettings settings, IList<WorldlinePaymentProduct> products)
    {
        model.TestMode = _worldlinePaymentManager.IsTestMode(settings);
        model.TokenizerScriptUrl = WorldlineDefaults.GetTokenizerScriptUrl(settings.UseSandbox);

        var language = await _workContext.GetWorkingLanguageAsync();
        // The working language may be null; its culture is mapped to the locale sent with the
        // tokenization request.
        var orderLocale = WorldlineLocaleHelper.Map(language?.LanguageCulture);

        var cards = products.Where(product => product.IsCard).ToList();
        if (cards.Any())
        {
            var cardsMethod = new WorldlineMethodModel
            {
                Id = WorldlineDefaults.CardsMethodId,
                Description = await _localizationService.GetResourceAsync("Plugins.Worldline.Payment.MyCreditCard"),
                ShowCardFields = true
            };

            // Cards without a logo still belong to the combined card method but add no logo to it.
            foreach (var card in cards.Where(card => !string.IsNullOrWhiteSpace(card.Logo)))
                cardsMethod.Logos.Add(new WorldlineLogoModel { Name = card.Label, ImageUrl = card.Logo });

            model.Methods.Add(cardsMethod);
        }

        // Non-card entries use the invariant-culture product id as their method id. A blank label
        // falls back to the helper's product name.
        foreach (var product in products.Where(product => !product.IsCard))
        {
            model.Methods.Add(new WorldlineMethodModel
            {
                Id = product.Id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Description = string.IsNullOrWhiteSpace(product.Label) ? WorldlineLocaleHelper.GetProductName(product.Id) : product.Label,
                ImageUrl = product.Logo,
                RequiresApplePay = product.Id == WorldlineDefaults.ApplePayProductId
            });
        }

        // Tokenization is requested only when at least one card product exists, using the ids of
        // all card products.
        if (cards.Any())
        {
            try
            {
                var hostedTokenization = await _worldlinePaymentManager.CreateHostedTokenizationAsync(
                    settings,
                    orderLocale,
                    cards.Select(card => card.Id.Value).ToList());

                model.HostedTokenizationUrl = hostedTokenization?.TokenizationUrl;
                model.TokenizerScriptIntegrity = hostedTokenization?.Sri;
            }
            catch (Exception ex)
            {
                // The failure is only logged; the URL stays unset, which turns card fields off
                // just below.
                await _logger.ErrorAsync($"{WorldlineDefaults.PluginName}: Error preparing hosted tokenization. " + ex.Message, ex);
            }

            // Without a tokenization URL, the card method stays in the list but its inline card
            // fields are switched off.
            model.UseCardFields = !string.IsNullOrWhiteSpace(model.HostedTokenizationUrl);

            if (!model.UseCardFields)
            {
                foreach (var cardModel in model.Methods.Where(m => m.ShowCardFields))
                    cardModel.ShowCardFields = false;
            }
        }

        // Card methods are added first, so the combined card entry is preselected when present;
        // with no methods the selection is null.
        model.SelectedMethod = model.Methods.FirstOrDefault()?.Id;

        if (_showDebugInfo)
        {
            // The log lists the locale, whether card fields are used, and every method id in
            // display order.
            await LogDebugAsync($"Loaded methods for locale={orderLocale}. UseCardFields={model.UseCardFields}. Methods={string.Join(",", model.Methods.Select(m => m.Id))}");
        }
    }
}
