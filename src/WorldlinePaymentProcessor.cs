using MelveVo.Plugin.Payments.WorldlinePayment.Domain;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;
using MelveVo.Plugin.Payments.WorldlinePayment.Services;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Infrastructure;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework.Infrastructure;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.Routing;
using Nop.Core.Http.Extensions;

namespace MelveVo.Plugin.Payments.WorldlinePayment;

/// <summary>
/// WorldlinePayment payment processor
/// </summary>
public class WorldlinePaymentProcessor(IHttpContextAccessor httpContextAccessor,
    IActionContextAccessor actionContextAccessor,
    IUrlHelperFactory urlHelperFactory,
    IWorldlinePaymentManager worldlinePaymentManager,
    ILocalizationService localizationService,
    IOrderTotalCalculationService orderTotalCalculationService,
    ISettingService settingService,
    IWorkContext workContext,
    IStoreContext storeContext,
    IWebHelper webHelper,
    ILogger logger,
    WorldlinePaymentSettings worldlinePaymentSettings,
    ZENDATRALogger zendatraLogger)
    : BasePlugin, IPaymentMethod, IWidgetPlugin
{
    private readonly bool showDebugInfo = worldlinePaymentSettings.showDebugInfo;

    #region Configuration

    /// <summary>
    /// Gets a configuration page URL
    /// </summary>
    public override string GetConfigurationPageUrl()
    {
        return $"{webHelper.GetStoreLocation()}Admin/WorldlinePaymentSettings/Configure";
    }

    /// <summary>
    /// Gets a view component for displaying plugin in public store
    /// </summary>
    /// <returns>View component type</returns>
    public Type GetPublicViewComponent()
    {
        return typeof(Components.WorldlinePaymentViewComponent);
    }

    #endregion

    #region Payment methods

    /// <summary>
    /// Process a payment
    /// </summary>
    /// <param name="processPaymentRequest">Payment info required for an order processing</param>
    /// <returns>Process payment result</returns>
    public async Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
        var settings = await worldlinePaymentManager.LoadSettingsAsync(processPaymentRequest.StoreId);

        if (settings.CreateOrderMode == CreateOrderMode.AfterPayment)
        {
            return await ProcessPaymentAfterFormAsync(processPaymentRequest);
        }

        return new ProcessPaymentResult
        {
            NewPaymentStatus = PaymentStatus.Pending
        };
    }

    /// <summary>
    /// Post process payment (used by payment gateways that require redirecting to a third-party URL)
    /// </summary>
    /// <param name="postProcessPaymentRequest">Payment info required for an order processing</param>
    public async Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
    {
        var order = postProcessPaymentRequest?.Order;
        if (order == null)
        {
            return;
        }

        var settings = await worldlinePaymentManager.LoadSettingsAsync(order.StoreId);
        if (settings.CreateOrderMode == CreateOrderMode.AfterPayment)
        {
            return;
        }

        var urlHelper = urlHelperFactory.GetUrlHelper(actionContextAccessor.ActionContext);
        var redirectUrl = urlHelper.RouteUrl(WorldlineDefaults.RedirectHandlerRoute, new { orderId = order.Id }, webHelper.GetCurrentRequestProtocol());

        if (showDebugInfo)
        {
            await LogToFileAsync($"posting customer to modal: order={order.Id} to={redirectUrl}");
        }

        httpContextAccessor.HttpContext!.Response.Redirect(redirectUrl);
    }

    /// <summary>
    /// Returns a value indicating whether payment method should be hidden during checkout
    /// </summary>
    /// <param name="cart">Shoping cart</param>
    /// <returns>true - hide; false - display.</returns>
    public async Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart)
    {
        if (cart == null || cart.Count == 0)
        {
            return false;
        }

        try
        {
            var store = await storeContext.GetCurrentStoreAsync();
            var settings = await worldlinePaymentManager.LoadSettingsAsync(store.Id);

            if (!worldlinePaymentManager.IsConfigured(settings))
            {
                return true;
            }

            var customer = await workContext.GetCurrentCustomerAsync();
            var availability = await worldlinePaymentManager.GetProductAvailabilityForCartAsync(settings, cart, customer);

            if (showDebugInfo && availability.NothingToPayWith)
            {
                await LogToFileAsync($"product combination not allowed currency={availability.CurrencyCode} country={availability.CountryCode}");
            }

            return availability.NothingToPayWith;
        }
        catch (Exception ex)
        {
            await logger.ErrorAsync($"Worldline payment provider: availability check failed. Error detail: {ex.Message}", ex);
            return false;
        }
    }

    /// <summary>
    /// Gets additional handling fee
    /// </summary>
    /// <param name="cart">Shoping cart</param>
    /// <returns>Additional handling fee</returns>
    public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart)
    {
        return await orderTotalCalculationService.CalculatePaymentAdditionalFeeAsync(cart,
            worldlinePaymentSettings.AdditionalFee, worldlinePaymentSettings.AdditionalFeePercentage);
    }

    /// <summary>
    /// Captures payment
    /// </summary>
    /// <param name="capturePaymentRequest">Capture payment request</param>
    /// <returns>Capture payment result</returns>
    public async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
    {
        return await worldlinePaymentManager.CaptureAsync(capturePaymentRequest);
    }

    /// <summary>
    /// Refunds a payment
    /// </summary>
    /// <param name="refundPaymentRequest">Request</param>
    /// <returns>Result</returns>
    public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
    {
        return await worldlinePaymentManager.RefundAsync(refundPaymentRequest);
    }

    /// <summary>
    /// Voids a payment
    /// </summary>
    /// <param name="voidPaymentRequest">Request</param>
    /// <returns>Result</returns>
    public async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
    {
        return await worldlinePaymentManager.VoidAsync(voidPaymentRequest);
    }

    /// <summary>
    /// Process recurring payment
    /// </summary>
    /// <param name="processPaymentRequest">Payment info required for an order processing</param>
    /// <returns>Process payment result</returns>
    public async Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest)
    {
        if (processPaymentRequest.InitialOrder == null)
        {
            return await ProcessPaymentAsync(processPaymentRequest);
        }

        var result = new ProcessPaymentResult();
        var initialOrder = processPaymentRequest.InitialOrder;

        try
        {
            var settings = await worldlinePaymentManager.LoadSettingsAsync(initialOrder.StoreId);
            var payment = await worldlinePaymentManager.CreateRecurringPaymentAsync(processPaymentRequest, initialOrder, settings);
            var status = WorldlinePaymentStatus.Normalize(payment?.Status);
            var state = WorldlinePaymentStatus.GetState(payment);
            var paymentId = worldlinePaymentManager.GetPaymentId(payment?.Id);

            if (showDebugInfo)
            {
                await LogToFileAsync(
                    $"recurring initial order={initialOrder.Id} guid={processPaymentRequest.OrderGuid} paymentId={payment?.Id} status={status} state={state}");
            }

            result.AuthorizationTransactionId = paymentId;
            result.AuthorizationTransactionResult = status;
            result.SubscriptionTransactionId = initialOrder.SubscriptionTransactionId;

            var isPaid = state == WorldlinePaymentState.Paid ||
                         (state == WorldlinePaymentState.CaptureRequested && settings.MarkCaptureRequestedAsPaid);

            if (payment == null || state == WorldlinePaymentState.Failed)
            {
                result.RecurringPaymentFailed = true;
                result.AddError($"Worldline recurring payment failed. paymentId={payment?.Id} status={status} error={payment?.ErrorMessage}");
            }
            else if (isPaid)
            {
                result.CaptureTransactionId = paymentId;
                result.CaptureTransactionResult = status;
                result.NewPaymentStatus = PaymentStatus.Paid;
            }
            else if (state == WorldlinePaymentState.Authorized || state == WorldlinePaymentState.CaptureRequested)
            {
                result.NewPaymentStatus = PaymentStatus.Authorized;
            }
            else
            {
                result.NewPaymentStatus = PaymentStatus.Pending;
            }

            await worldlinePaymentManager.SaveOrderNoteAsync(initialOrder,
                $"Worldline recurring payment. paymentId={payment?.Id} guid={processPaymentRequest.OrderGuid} amount={payment?.Amount} status={status}", false, false);
        }
        catch (Exception ex)
        {
            result.RecurringPaymentFailed = true;
            result.AddError(ex.InnerException?.Message ?? ex.Message);
            await logger.ErrorAsync($"Worldline payment provider: recurring payment failed for initial order {initialOrder.Id}. {ex.Message}", ex);
            await worldlinePaymentManager.SaveOrderNoteAsync(initialOrder, $"Worldline recurring payment error: {ex.Message}", false, false);
        }

        return result;
    }

    /// <summary>
    /// Cancels a recurring payment
    /// </summary>
    /// <param name="cancelPaymentRequest">Request</param>
    /// <returns>Result</returns>
    public async Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest)
    {
        return await worldlinePaymentManager.CancelRecurringPaymentAsync(cancelPaymentRequest);
    }

    /// <summary>
    /// Gets a value indicating whether customers can complete a payment after order is placed but not completed (for redirection payment methods)
    /// </summary>
    /// <param name="order">Order</param>
    /// <returns>Result</returns>
    public async Task<bool> CanRePostProcessPaymentAsync(Order order)
    {
        if (order == null)
        {
            throw new ArgumentNullException(nameof(order));
        }

        var settings = await worldlinePaymentManager.LoadSettingsAsync(order.StoreId);
        return settings.CreateOrderMode == CreateOrderMode.BeforePayment;
    }

    /// <summary>
    /// Validate payment form
    /// </summary>
    /// <param name="form">The parsed form values</param>
    /// <returns>List of validating errors</returns>
    public async Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form)
    {
        var warnings = new List<string>();

        if (form == null || worldlinePaymentSettings.PaymentFlow != PaymentFlow.DirectCheckout)
        {
            return warnings;
        }

        if (!form.ContainsKey(WorldlineDefaults.MethodFieldName))
        {
            return warnings;
        }

        if (string.IsNullOrWhiteSpace(form[WorldlineDefaults.MethodFieldName].ToString()))
        {
            warnings.Add(await localizationService.GetResourceAsync("Plugins.Payments.WorldlinePayment.PaymentProductRequired"));
        }

        return warnings;
    }

    /// <summary>
    /// Get payment information
    /// </summary>
    /// <param name="form">The parsed form values</param>
    /// <returns>Payment info holder</returns>
    public async Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form)
    {
        var request = new ProcessPaymentRequest();

        if (form == null || worldlinePaymentSettings.PaymentFlow != PaymentFlow.DirectCheckout)
        {
            return request;
        }

        var method = form[WorldlineDefaults.MethodFieldName].ToString();
        if (string.IsNullOrWhiteSpace(method))
        {
            return request;
        }

        request.CustomValues.Add(new CustomValue(WorldlineDefaults.MethodCustomValue, method.Trim()));

        var cardToken = form[WorldlineDefaults.CardTokenFieldName].ToString();
        var browserData = form[WorldlineDefaults.BrowserDataFieldName].ToString();
        var session = httpContextAccessor.HttpContext?.Session;

        if (session != null)
        {
            await session.SetAsync(WorldlineDefaults.CardTokenSessionKey, string.IsNullOrWhiteSpace(cardToken) ? string.Empty : cardToken.Trim());
            await session.SetAsync(WorldlineDefaults.BrowserDataSessionKey, string.IsNullOrWhiteSpace(browserData) ? string.Empty : browserData.Trim());
        }

        if (showDebugInfo)
        {
            await LogToFileAsync($"direct checkout submit product={method} token={(string.IsNullOrWhiteSpace(cardToken) ? "missing" : "present")}");
        }

        return request;
    }

    /// <summary>
    /// Install the plugin
    /// </summary>
    public override async Task InstallAsync()
    {
        await InstallLocaleResources.InstallAsync();

        //settings
        await settingService.SaveSettingAsync(new WorldlinePaymentSettings
        {
            UseSandbox = true,
            MerchantId = string.Empty,
            ApiKey = string.Empty,
            ApiSecret = string.Empty,
            WebhookKey = string.Empty,
            WebhookSecret = string.Empty,
            Variant = string.Empty,
            TransactMode = TransactMode.AuthorizeAndCapture,
            CreateOrderMode = CreateOrderMode.BeforePayment,
            PaymentFlow = PaymentFlow.DirectCheckout,
            EnabledMethods = string.Empty,
            SkipPaymentInfo = true,
            SupportMultiCurrency = false,
            SendOrderLines = true,
            MerchantReference = WorldlineDefaults.OrderPlaceholder,
            MarkCaptureRequestedAsPaid = true,
            RedirectionTip = string.Empty,
            AdditionalFee = decimal.Zero,
            AdditionalFeePercentage = false,
            showDebugInfo = false,
            SerialNumber = string.Empty
        });

        var paymentSettings = EngineContext.Current.Resolve<PaymentSettings>();
        if (!paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
        {
            paymentSettings.ActivePaymentMethodSystemNames.Add(PluginDescriptor.SystemName);
            await settingService.SaveSettingAsync(paymentSettings);
        }

        await AddHandlerWidgetAsync();

        await base.InstallAsync();
    }

    /// <summary>
    /// Uninstall the plugin
    /// </summary>
    public override async Task UninstallAsync()
    {
        await InstallLocaleResources.UnInstallAsync("Plugins.Payments.WorldlinePayment");

        //settings
        await settingService.DeleteSettingAsync<WorldlinePaymentSettings>();

        var paymentSettings = EngineContext.Current.Resolve<PaymentSettings>();
        if (paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
        {
            paymentSettings.ActivePaymentMethodSystemNames.Remove(PluginDescriptor.SystemName);
            await settingService.SaveSettingAsync(paymentSettings);
        }

        var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
        if (widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
        {
            widgetSettings.ActiveWidgetSystemNames.Remove(PluginDescriptor.SystemName);
            await settingService.SaveSettingAsync(widgetSettings);
        }

        await base.UninstallAsync();
    }

    /// <summary>
    /// Update plugin
    /// </summary>
    /// <param name="currentVersion">Current version</param>
    /// <param name="targetVersion">Target version</param>
    public override async Task UpdateAsync(string currentVersion, string targetVersion)
    {
        await InstallLocaleResources.UpdateAsync();

        await AddHandlerWidgetAsync();
    }

    /// <summary>
    /// Logs a message when debug info is enabled
    /// </summary>
    /// <param name="message">Message</param>
    private async Task LogToFileAsync(string message)
    {
        if (showDebugInfo && zendatraLogger != null)
        {
            await zendatraLogger.LogMessageAsync(message);
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Return process payment result
    /// </summary>
    /// <param name="processPaymentRequest">Payment info required for an order processing</param>
    /// <returns>Process payment result</returns>
    private async Task<ProcessPaymentResult> ProcessPaymentAfterFormAsync(ProcessPaymentRequest processPaymentRequest)
    {
        var result = new ProcessPaymentResult
        {
            NewPaymentStatus = PaymentStatus.Pending
        };

        try
        {
            var session = httpContextAccessor.HttpContext?.Session;
            var sessionToken = session != null ? await session.GetAsync<Guid>(WorldlineDefaults.SessionToken) : Guid.Empty;

            if (session != null)
            {
                await session.RemoveAsync(WorldlineDefaults.SessionToken);
            }

            if (sessionToken != Guid.Empty && processPaymentRequest.OrderGuid == sessionToken)
            {
                return result;
            }

            result.AddError(await localizationService.GetResourceAsync("Plugins.Payments.WorldlinePayment.WrongOrder"));

            var errorMessage = $"Worldline payment provider: guids are different, form={processPaymentRequest.OrderGuid} session={sessionToken} total={processPaymentRequest.OrderTotal} customer={processPaymentRequest.CustomerId}";
            await logger.ErrorAsync(errorMessage);
            await LogToFileAsync(errorMessage);

            return result;
        }
        catch (Exception ex)
        {
            result.AddError(await localizationService.GetResourceAsync("Plugins.Payments.WorldlinePayment.WrongOrder"));

            await logger.ErrorAsync(
                $"Worldline payment provider: return check failed for order {processPaymentRequest.OrderGuid}", ex);

            return result;
        }
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets a value indicating whether capture is supported
    /// </summary>
    public bool SupportCapture => true;

    /// <summary>
    /// Gets a value indicating whether partial refund is supported
    /// </summary>
    public bool SupportPartiallyRefund => true;

    /// <summary>
    /// Gets a value indicating whether refund is supported
    /// </summary>
    public bool SupportRefund => true;

    /// <summary>
    /// Gets a value indicating whether void is supported
    /// </summary>
    public bool SupportVoid => true;

    /// <summary>
    /// Gets a recurring payment type of payment method
    /// </summary>
    public RecurringPaymentType RecurringPaymentType => RecurringPaymentType.Manual;

    /// <summary>
    /// Gets a payment method type
    /// </summary>
    public PaymentMethodType PaymentMethodType
    {
        get
        {
            if (worldlinePaymentSettings.CreateOrderMode != CreateOrderMode.AfterPayment &&
                worldlinePaymentSettings.PaymentFlow != PaymentFlow.DirectCheckout)
            {
                return PaymentMethodType.Redirection;
            }

            return PaymentMethodType.Standard;
        }
    }

    /// <summary>
    /// Gets a value indicating whether we should display a payment information page for this plugin
    /// </summary>
    public bool SkipPaymentInfo =>
        worldlinePaymentSettings.PaymentFlow == PaymentFlow.HostedCheckout &&
        worldlinePaymentSettings.CreateOrderMode == CreateOrderMode.BeforePayment &&
        worldlinePaymentSettings.SkipPaymentInfo;
    /// <summary>
    /// Gets a payment method description that will be displayed on checkout pages in the public store
    /// </summary>
    public async Task<string> GetPaymentMethodDescriptionAsync()
    {
        return await localizationService.GetResourceAsync("Plugins.Payments.WorldlinePayment.PaymentMethodDescription");
    }

    #endregion

    #region Widget

    /// <summary>
    /// Gets widget zones where this widget should be rendered
    /// </summary>
    /// <returns>Widget zones</returns>
    public Task<IList<string>> GetWidgetZonesAsync()
    {
        return Task.FromResult<IList<string>>(new List<string> { PublicWidgetZones.BodyEndHtmlTagBefore });
    }

    /// <summary>
    /// Gets a view component for displaying widget
    /// </summary>
    /// <param name="widgetZone">Name of the widget zone</param>
    /// <returns>View component type</returns>
    public Type GetWidgetViewComponent(string widgetZone)
    {
        return typeof(Components.WorldlineLibraryViewComponent);
    }

    /// <summary>
    /// Gets a value indicating whether to hide this plugin on the widget list page in the admin area
    /// </summary>
    public bool HideInWidgetList => true;

    private async Task AddHandlerWidgetAsync()
    {
        var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
        if (widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
        {
            return;
        }

        widgetSettings.ActiveWidgetSystemNames.Add(PluginDescriptor.SystemName);
        await settingService.SaveSettingAsync(widgetSettings);
    }

    #endregion
}
