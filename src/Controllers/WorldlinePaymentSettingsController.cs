/*
 * Admin settings page for the payment plugin, built on the nopCommerce admin controller. The GET
 * Configure loads settings for the active store scope and builds the form model. It also tests the
 * API connection and fills the payment-method list from the gateway, then adds licence data from
 * TestDataPlugin. The POST Configure sanitizes the posted values and saves each setting either
 * globally or per store, then clears the settings caches. It ends by calling the GET action again,
 * so the page shows what was stored and the results of a new connection test. The other actions
 * download or clear the debug log file, or ask TestDataPlugin to extend the trial period.
 */
using MelveVo.Plugin.Payments.WorldlinePayment.Domain;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;
using MelveVo.Plugin.Payments.WorldlinePayment.Helpers;
using MelveVo.Plugin.Payments.WorldlinePayment.Models;
using MelveVo.Plugin.Payments.WorldlinePayment.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Messages;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using System.Globalization;
using System.IO;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Controllers
{
    public class WorldlinePaymentSettingsController : BaseAdminController
    {
        /// <summary>
        /// Source of licence status, store URL, trial end date, licence messages and error lists
        /// shown on the page. It is also asked to refresh its register after every save.
        /// </summary>
        private readonly TestDataPlugin          _testDataPlugin;
        /// <summary>
        /// Gateway helper used to check that credentials are present, test the connection, list
        /// products and enabled methods, and build the webhook URL.
        /// </summary>
        private readonly IWorldlinePaymentManager                _worldlinePaymentManager;
        /// <summary>
        /// Settings service
        /// </summary>
        private readonly ISettingService                         _settingService;
        /// <summary>
        /// Used only to drop the all-settings dictionary cache after a save, so the reload that
        /// follows reads the new values.
        /// </summary>
        private readonly IStaticCacheManager                     _staticCacheManager;

        private readonly ILanguageService                        _languageService;
        private readonly ILocalizationService                    _localizationService;
        private readonly INotificationService                     _notificationService;
        private readonly IStoreService                           _storeService;
        private readonly IStoreContext                           _storeContext;
        private readonly IWebHelper                              _webHelper;
        /// <summary>
        /// Writes the plugin's debug log file; GetLogFile and ClearLogFile read and empty that same
        /// file.
        /// </summary>
        private readonly ZENDATRALogger _zendatraLogger;
        /// <summary>
        /// Read once from the injected settings when the controller is built. It reflects the
        /// stored flag at the start of the request, not a value posted during it.
        /// </summary>
        private           bool                          _showDebugInfo;
        /// <summary>
        /// Logger
        /// </summary>
        private readonly ILogger                        _logger;
        /// <summary>
        /// The injected WorldlinePaymentSettings instance is used only to seed _showDebugInfo.
        /// Every action reloads the settings for the active store scope through _settingService.
        /// </summary>
        public WorldlinePaymentSettingsController(
            IWorldlinePaymentManager      worldlinePaymentManager,
            ISettingService               settingService,
            IStaticCacheManager           staticCacheManager,
            ILanguageService              languageService,
            ILocalizationService          localizationService,
            INotificationService          notificationService,
            IStoreService                 storeService,
            IStoreContext                 storeContext,
            IWebHelper                    webHelper,
            ILogger                       logger,
            WorldlinePaymentSettings      worldlinePaymentSettings,
            TestDataPlugin testDataPlugin,
            ZENDATRALogger zendatraLogger
        )
        {
            _worldlinePaymentManager = worldlinePaymentManager;
            _settingService          = settingService;
            _staticCacheManager      = staticCacheManager;
            _languageService         = languageService;
            _localizationService     = localizationService;
            _notificationService     = notificationService;
            _storeService            = storeService;
            _storeContext            = storeContext;
            _webHelper               = webHelper;
            _logger                  = logger;
            _testDataPlugin          = testDataPlugin;
            _showDebugInfo           = worldlinePaymentSettings.showDebugInfo;
            _zendatraLogger               = zendatraLogger;


        }


        #region Admin – configure

        /// <summary>
        /// Builds the configuration form. The POST action also calls it after a save or when
        /// validation fails, so the form is always rebuilt from stored settings rather than from
        /// the posted model.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> Configure()
        {
            // Runs on every visit, before any of the resource strings below are looked up.
            await InstallLocaleResources.UpdateAsync();

            // A scope of 0 means the settings shared by all stores; a positive value is one
            // store's id, and LoadSettingAsync then returns that store's overrides on top of the
            // shared values.
            int            storeScope            = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            WorldlinePaymentSettings worldlinePaymentSettings      = await _settingService.LoadSettingAsync<WorldlinePaymentSettings>(storeScope);

            // Enum settings are turned into ints for the dropdowns; the POST action casts these
            // ids straight back to the enums.
            ConfigurationModel model = new()
            {
                UseSandbox                      = worldlinePaymentSettings.UseSandbox,
                MerchantId                      = worldlinePaymentSettings.MerchantId,
                ApiKey                          = worldlinePaymentSettings.ApiKey,
                ApiSecret                       = worldlinePaymentSettings.ApiSecret,
                WebhookUrl                      = _worldlinePaymentManager.GetWebhookUrl(worldlinePaymentSettings),
                WebhookKey                      = worldlinePaymentSettings.WebhookKey,
                WebhookSecret                   = worldlinePaymentSettings.WebhookSecret,
                Variant                         = worldlinePaymentSettings.Variant,
                TransactModeId                  = (int)worldlinePaymentSettings.TransactMode,
                MarkCaptureRequestedAsPaid      = worldlinePaymentSettings.MarkCaptureRequestedAsPaid,
                CreateOrderModeId               = (int)worldlinePaymentSettings.CreateOrderMode,
                PaymentFlowId                   = (int)worldlinePaymentSettings.PaymentFlow,
                SkipPaymentInfo                 = worldlinePaymentSettings.SkipPaymentInfo,
                SupportMultiCurrency            = worldlinePaymentSettings.SupportMultiCurrency,
                SendOrderLines                  = worldlinePaymentSettings.SendOrderLines,
                MerchantReference               = worldlinePaymentSettings.MerchantReference,
                RedirectionTip                  = worldlinePaymentSettings.RedirectionTip,
                AdditionalFee                   = worldlinePaymentSettings.AdditionalFee,
                AdditionalFeePercentage         = worldlinePaymentSettings.AdditionalFeePercentage,
                showDebugInfo                   = worldlinePaymentSettings.showDebugInfo,
                SerialNumber                    = worldlinePaymentSettings.SerialNumber,
                TransactModeValues              = await worldlinePaymentSettings.TransactMode.ToSelectListAsync(),
                CreateOrderModeValues           = await worldlinePaymentSettings.CreateOrderMode.ToSelectListAsync(),
                PaymentFlowValues               = await worldlinePaymentSettings.PaymentFlow.ToSelectListAsync(),
                ActiveStoreScopeConfiguration   = storeScope
            };

            // Adds one locale entry per language. The false, false arguments ask for the stored
            // per-language text of the store-0 setting with no fallback to the default value, and
            // they return it even when only one language is published.
            await AddLocalesAsync(_languageService, model.Locales, async (locale, languageId) =>
            {
                locale.RedirectionTip = await _localizationService.GetLocalizedSettingAsync(worldlinePaymentSettings, s => s.RedirectionTip, languageId, 0, false, false);
            });

            // Must run before UpdateModelAsync. It sets model.ConnectionStatus, which
            // UpdateModelAsync copies as the method-list error when the test fails.
            bool connected = await TestConnectionAsync(model, worldlinePaymentSettings);

            await UpdateModelAsync(model, worldlinePaymentSettings, connected);

            model.LicenseStatus   = await _testDataPlugin.GetLicenseStatusAsync();
            model.StoreUrl = await _testDataPlugin.GetStoreUrlAsync();
            model.TrialPeriodEnd        = _testDataPlugin.GetTrialPeriodEnd();

            // The override checkboxes only matter for a single store. With scope 0 they are all
            // left false.
            if (storeScope > 0)
            {
                model.UseSandbox_OverrideForStore = await _settingService.SettingExistsAsync(worldlinePaymentSettings, s => s.UseSandbox, storeScope);
                model.MerchantId_OverrideForStore = await _settingService.SettingExistsAsync(worldlinePaymentSettings, s => s.MerchantId, storeScope);
                model.ApiKey_OverrideForStore     = await _settingService.SettingExistsAsync(worldlinePaymentSettings, s => s.ApiKey, storeScope);
                model.ApiSecret_OverrideForStore  = await _settingService.SettingExistsAsync(worldlinePaymentSettings, s => s.ApiSecret, storeScope);
                model.WebhookKey_OverrideForStore = await _settingService.SettingExistsAsync(worldlinePaymentSettings, s => s.WebhookKey, storeScope);
                model.WebhookSecret_OverrideForStore = await _settingService.SettingExistsAsync(worldlinePaymentSettings, s => s.WebhookSecret, storeScope);
                model.Variant_OverrideForStore = await _settingService.SettingExistsAsync(worldlinePaymentSettings, s => s.Variant, storeScope);
                model.TransactModeId_OverrideForStore = await _settingService.SettingExistsAsync(worldlinePaymentSettings, s => s.TransactMode, storeScope);
                model.MarkCaptureRequestedAsPaid_OverrideForStore = await _settingService.SettingExistsAsync(worldlinePaymentSettings, s => s.MarkCaptureRequestedAsPaid, storeScope);
                model.PaymentFlowId_OverrideForStore = await _settingService.SettingExistsAsync(worldlinePaymentSettings, s => s.PaymentFlow, storeScope);
                model.EnabledMethods_OverrideForStore = await _settingService.SettingExistsAsync(worldlinePaymentSettings, s => s.EnabledMethods, storeScope);
                model.CreateOrderModeId_OverrideForStore = await _settingService.SettingExistsAsync(worldlinePaymentSettings, s => s.CreateOrderMode, storeScope);
                model.SkipPaymentInfo_OverrideForStore = await _settingService.SettingExistsAsync(worldlinePaymentSettings, s => s.SkipPaymentInfo, storeScope);
                model.SupportMultiCurrency_OverrideForStore = await _settingService.SettingExistsAsync(worldlinePaymentSettings, s => s.SupportMultiCurrency, storeScope);
                model.SendOrderLines_OverrideForStore = await _settingService.SettingExistsAsync(worldlinePaymentSettings, s => s.SendOrderLines, storeScope);
                model.MerchantReference_OverrideForStore = await _settingService.SettingExistsAsync(worldlinePaymentSettings, s => s.MerchantReference, storeScope);
                model.RedirectionTip_OverrideForStore = await _settingService.SettingExistsAsync(worldlinePaymentSettings, s => s.RedirectionTip, storeScope);
                model.AdditionalFee_OverrideForStore = await _settingService.SettingExistsAsync(worldlinePaymentSettings, s => s.AdditionalFee, storeScope);
                model.AdditionalFeePercentage_OverrideForStore = await _settingService.SettingExistsAsync(worldlinePaymentSettings, s => s.AdditionalFeePercentage, storeScope);
            }

            // Errors that TestDataPlugin gathered while producing the licence data above are shown
            // as error notifications.
            if (_testDataPlugin.HasErrors())
            {
                foreach (string error in _testDataPlugin.GetErrors()) 
                    this.ErrorNotification(error);
            }

            await UpdateMessageAsync();

            // Guards against a null webhook URL before the substring checks below.
            string url = model.WebhookUrl ?? "";

            // Matching is case-insensitive, and a hit on either path fragment shows the same
            // warning.
            if (url.Contains(WorldlineDefaults.WebhookPathFragment, StringComparison.OrdinalIgnoreCase) ||
                url.Contains(WorldlineDefaults.LegacyWebhookPathFragment, StringComparison.OrdinalIgnoreCase))
            {
                this.WarningNotification(await _localizationService.GetResourceAsync(WorldlineLocaleResourceNames.WebhookRouteDeprecated));
            }

            return View(GetViewPath("Configure"), model);
        }

        /// <summary>
        /// Writes to the debug log only when debug info was enabled at the start of the request;
        /// otherwise the message is dropped.
        /// </summary>
        private async Task LogAsync(string message)
        {
            if (!_showDebugInfo) return;
            await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// FormValueRequired limits this action to posts made with the form's "save" button.
        /// </summary>
        [HttpPost]
        [FormValueRequired("save")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> Configure(ConfigurationModel model)
        {
            // An invalid post is not saved. The page is rebuilt from stored settings, so the
            // posted edits are lost.
            if (!ModelState.IsValid)
                return await Configure();

            int            storeScope            = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            WorldlinePaymentSettings worldlinePaymentSettings      = await _settingService.LoadSettingAsync<WorldlinePaymentSettings>(storeScope);

            worldlinePaymentSettings.UseSandbox                        = model.UseSandbox;
            // Credentials and webhook values are trimmed, and null becomes an empty string, so
            // stored values never contain surrounding spaces.
            worldlinePaymentSettings.MerchantId                        = (model.MerchantId ?? "").Trim();
            worldlinePaymentSettings.ApiKey                            = (model.ApiKey ?? "").Trim();
            worldlinePaymentSettings.ApiSecret                         = (model.ApiSecret ?? "").Trim();
            worldlinePaymentSettings.WebhookKey                        = (model.WebhookKey ?? "").Trim();
            worldlinePaymentSettings.WebhookSecret                     = (model.WebhookSecret ?? "").Trim();
            worldlinePaymentSettings.Variant                           = Sanitize(model.Variant);
            worldlinePaymentSettings.TransactMode                      = (TransactMode)model.TransactModeId;
            worldlinePaymentSettings.MarkCaptureRequestedAsPaid        = model.MarkCaptureRequestedAsPaid;
            worldlinePaymentSettings.CreateOrderMode                   = (CreateOrderMode)model.CreateOrderModeId;
            worldlinePaymentSettings.PaymentFlow                       = (PaymentFlow)model.PaymentFlowId;

            // Direct checkout forces order creation after payment, whatever plan was chosen in the
            // form.
            if (worldlinePaymentSettings.PaymentFlow == PaymentFlow.DirectCheckout)
                worldlinePaymentSettings.CreateOrderMode = CreateOrderMode.AfterPayment;

            // EnabledMethods is changed only when the method list was actually shown in the form.
            // If the gateway list could not be loaded, the stored selection is kept as it is.
            if (model.MethodListLoaded)
            {
                worldlinePaymentSettings.EnabledMethods = BuildEnabledMethods(model);

                // The empty selection is still saved; the admin only gets a warning.
                if (!NormalizeMethodIds(model.SelectedMethodIds).Any()) 
                    this.WarningNotification(await _localizationService.GetResourceAsync(WorldlineLocaleResourceNames.EnabledMethodsRequired));
            }

            worldlinePaymentSettings.SkipPaymentInfo        = model.SkipPaymentInfo;
            worldlinePaymentSettings.SupportMultiCurrency   = model.SupportMultiCurrency;
            worldlinePaymentSettings.SendOrderLines         = model.SendOrderLines;
            worldlinePaymentSettings.MerchantReference      = Sanitize(model.MerchantReference);

            // A reference that is blank after sanitizing falls back to the order placeholder, so a
            // stored value always exists before the length check.
            if (string.IsNullOrWhiteSpace(worldlinePaymentSettings.MerchantReference))
                worldlinePaymentSettings.MerchantReference = WorldlineDefaults.OrderPlaceholder;

            // Longer values keep only their first MerchantReferenceMaxLength characters.
            if (worldlinePaymentSettings.MerchantReference.Length > WorldlineDefaults.MerchantReferenceMaxLength)
                worldlinePaymentSettings.MerchantReference = worldlinePaymentSettings.MerchantReference[..WorldlineDefaults.MerchantReferenceMaxLength];

            worldlinePaymentSettings.RedirectionTip = (model.RedirectionTip ?? "").Trim();

            worldlinePaymentSettings.AdditionalFee              = model.AdditionalFee;
            worldlinePaymentSettings.AdditionalFeePercentage    = model.AdditionalFeePercentage;
            worldlinePaymentSettings.showDebugInfo              = model.showDebugInfo;
            worldlinePaymentSettings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();

            // These two settings are always saved for store 0, whatever scope is active, so they
            // apply to every store.
            await _settingService.SaveSettingAsync(worldlinePaymentSettings, s => s.showDebugInfo);
            await _settingService.SaveSettingAsync(worldlinePaymentSettings, s => s.SerialNumber);

            // For each field, the value is written for the active scope when the override box is
            // ticked or the scope is 0. Otherwise the store-specific value is removed, so the
            // shared value applies.
            await _settingService.SaveSettingOverridablePerStoreAsync(worldlinePaymentSettings, s => s.UseSandbox,                    model.UseSandbox_OverrideForStore, storeScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(worldlinePaymentSettings, s => s.MerchantId,                    model.MerchantId_OverrideForStore, storeScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(worldlinePaymentSettings, s => s.ApiKey,                        model.ApiKey_OverrideForStore, storeScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(worldlinePaymentSettings, s => s.ApiSecret,                     model.ApiSecret_OverrideForStore, storeScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(worldlinePaymentSettings, s => s.WebhookKey,                    model.WebhookKey_OverrideForStore, storeScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(worldlinePaymentSettings, s => s.WebhookSecret,                 model.WebhookSecret_OverrideForStore, storeScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(worldlinePaymentSettings, s => s.Variant,                       model.Variant_OverrideForStore, storeScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(worldlinePaymentSettings, s => s.TransactMode,                  model.TransactModeId_OverrideForStore, storeScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(worldlinePaymentSettings, s => s.MarkCaptureRequestedAsPaid,    model.MarkCaptureRequestedAsPaid_OverrideForStore, storeScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(worldlinePaymentSettings, s => s.PaymentFlow,                   model.PaymentFlowId_OverrideForStore, storeScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(worldlinePaymentSettings, s => s.EnabledMethods,                model.EnabledMethods_OverrideForStore, storeScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(worldlinePaymentSettings, s => s.CreateOrderMode,               model.CreateOrderModeId_OverrideForStore, storeScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(worldlinePaymentSettings, s => s.SkipPaymentInfo,               model.SkipPaymentInfo_OverrideForStore, storeScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(worldlinePaymentSettings, s => s.SupportMultiCurrency,          model.SupportMultiCurrency_OverrideForStore, storeScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(worldlinePaymentSettings, s => s.SendOrderLines,                model.SendOrderLines_OverrideForStore, storeScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(worldlinePaymentSettings, s => s.MerchantReference,             model.MerchantReference_OverrideForStore, storeScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(worldlinePaymentSettings, s => s.RedirectionTip,                model.RedirectionTip_OverrideForStore, storeScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(worldlinePaymentSettings, s => s.AdditionalFee,                 model.AdditionalFee_OverrideForStore, storeScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(worldlinePaymentSettings, s => s.AdditionalFeePercentage,       model.AdditionalFeePercentage_OverrideForStore, storeScope);

            await _settingService.ClearCacheAsync();

            // Makes sure a store-0 RedirectionTip record exists before the per-language values are
            // saved below, since those localized values are attached to that setting. The final
            // true clears the settings cache.
            if (!await _settingService.SettingExistsAsync(worldlinePaymentSettings, s => s.RedirectionTip, storeId: 0))
                await _settingService.SaveSettingAsync(worldlinePaymentSettings, s => s.RedirectionTip, 0, true);

            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

            // Each language's tip is trimmed, and a missing value is saved as an empty string.
            foreach (ConfigurationModel.ConfigurationLocalizedModel locale in model.Locales)
                await _localizationService.SaveLocalizedSettingAsync(worldlinePaymentSettings, s => s.RedirectionTip, locale.LanguageId, locale.RedirectionTip?.Trim() ?? "");

            await _testDataPlugin.RefreshRegisterAsync();

            // Here connected only means the required credentials are filled in. The live
            // connection test runs again in the Configure() call at the end.
            bool connected = _worldlinePaymentManager.IsConfigured(worldlinePaymentSettings);

            // Only one warning is shown: missing credentials take priority over a missing webhook
            // secret.
            if (!connected)
                this.WarningNotification(await _localizationService.GetResourceAsync(WorldlineLocaleResourceNames.CredentialsRequired));
            else if (string.IsNullOrWhiteSpace(worldlinePaymentSettings.WebhookSecret))
                this.WarningNotification(await _localizationService.GetResourceAsync(WorldlineLocaleResourceNames.WebhookSecretRequired));

            // The posted flag is also checked, so the save that switches debug info on already
            // logs this summary line.
            if (_showDebugInfo || model.showDebugInfo)
                await _zendatraLogger.LogMessageAsync($"Save store={storeScope} sandbox={worldlinePaymentSettings.UseSandbox} merchant={worldlinePaymentSettings.MerchantId} credentials={(connected ? "OK" : "Fail")} webhook_secret={(string.IsNullOrWhiteSpace(worldlinePaymentSettings.WebhookSecret) ? "Fail" : "OK")} flow={worldlinePaymentSettings.PaymentFlow} mode={worldlinePaymentSettings.TransactMode} plan={worldlinePaymentSettings.CreateOrderMode} methods={worldlinePaymentSettings.EnabledMethods}");

            this.SuccessNotification(await _localizationService.GetResourceAsync(NopLocaleResourceNames.Payments.Configuration.Updated));
            // Notifications queued above are shown on the page rebuilt by the GET action.
            return await Configure();
        }

        #endregion

        #region Logging

        /// <summary>
        /// Empties the debug log file, then returns to the configuration page.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public IActionResult ClearLogFile()
        {
            _zendatraLogger.ClearLogFile();
            return RedirectToAction(nameof(Configure), "WorldlinePaymentSettings", new { area = AreaNames.ADMIN });
        }

        /// <summary>
        /// Sends the log as a plain-text download named after the log file; when no bytes come
        /// back, it redirects to the configuration page instead.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> GetLogFile()
        {
            byte[]? fileBytes = await _zendatraLogger.ReadAllBytesAsync();

            if (fileBytes != null) 
                return File(fileBytes, MimeTypes.TextPlain, Path.GetFileName(_zendatraLogger.GetLogFilePath()));

            return RedirectToAction(nameof(Configure), "WorldlinePaymentSettings", new { area = AreaNames.ADMIN });
        }

        /// <summary>
        /// Asks TestDataPlugin to renew the trial. On failure, its debug text goes to the log (only
        /// when debug info is on) and its errors are shown; on success, a confirmation is shown.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> ExtendTrial()
        {
            if (!await _testDataPlugin.RenewTrialPeriodAsync())
            {
                await LogAsync(_testDataPlugin.GetDebug());

                if (_testDataPlugin.HasErrors())
                {
                    foreach (string error in _testDataPlugin.GetErrors())
                        this.ErrorNotification(error);
                }
            }
            else
            {
                this.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.WorldlinePayment.Licence.TrialExtended"));
            }

            return RedirectToAction(nameof(Configure), "WorldlinePaymentSettings", new { area = AreaNames.ADMIN });
        }
        #endregion

        #region Helpers

        /// <summary>
        /// For example, GetViewPath("Configure") gives PluginLog.Folder followed by
        /// "/Views/Configure.cshtml".
        /// </summary>
        private string GetViewPath(string name)
            => PluginLog.Folder + "/Views/" + name + ".cshtml";

        /// <summary>
        /// Shows TestDataPlugin's licence message as an error notification; an empty message shows
        /// nothing.
        /// </summary>
        private async Task UpdateMessageAsync()
        {
            string message = await _testDataPlugin.GetMessageAboutLicenceAsync();

            if (!string.IsNullOrEmpty(message))
                this.ErrorNotification(message);
        }

        /// <summary>
        /// The page's notification calls go through these helpers to _notificationService; encode
        /// defaults to true, so messages are HTML-encoded.
        /// </summary>
        private void ErrorNotification(string message, bool encode = true)
            => _notificationService.ErrorNotification(message, encode);

        private void WarningNotification(string message, bool encode = true)
            => _notificationService.WarningNotification(message, encode);

        private void SuccessNotification(string message, bool encode = true)
            => _notificationService.SuccessNotification(message, encode);

        /// <summary>
        /// Fills the payment-method list and the related messages. Missing credentials are reported
        /// before a failed connection, and products are requested only when both checks pass.
        /// MethodListLoaded starts false and becomes true only when at least one method entry is
        /// added.
        /// </summary>
        private async Task UpdateModelAsync(ConfigurationModel model, WorldlinePaymentSettings worldlinePaymentSettings, bool connected)
        {
            model.MethodListLoaded = false;

            if (!_worldlinePaymentManager.IsConfigured(worldlinePaymentSettings))
            {
                model.MethodListError = await _localizationService.GetResourceAsync(WorldlineLocaleResourceNames.CredentialsRequired);
            }
            else if (!connected)
            {
                // Reuses the failure text that TestConnectionAsync wrote into the model.
                model.MethodListError = model.ConnectionStatus;
            }
            else
            {
                IList<WorldlinePaymentProduct> products;

                try
                {
                    // A failed product request is logged and shown as the list error. The method
                    // returns early, so the currency check below is skipped.
                    products = await _worldlinePaymentManager.GetAllProductsAsync(worldlinePaymentSettings);
                }
                catch (Exception ex)
                {
                    await _logger.ErrorAsync("Worldline product load error: " + ex.Message, ex, null);
                    model.MethodListError = string.Format(await _localizationService.GetResourceAsync(WorldlineLocaleResourceNames.ProductsFailed), ex.Message);
                    return;
                }

                IList<int> enabled = _worldlinePaymentManager.GetEnabledProductIds(worldlinePaymentSettings);

                // Products that are null or have no id are skipped. A product with a blank label
                // is named through WorldlineLocaleHelper from its id.
                foreach (WorldlinePaymentProduct product in products.Where(p => p != null && p.Id.HasValue))
                {
                    model.AvailableMethods.Add(new ConfigurationModel.WorldlineMethodListModel
                    {
                        Id            = product.Id!.Value.ToString(CultureInfo.InvariantCulture),
                        Description   = string.IsNullOrWhiteSpace(product.Label) ? WorldlineLocaleHelper.GetProductName(product.Id) : product.Label,
                        ImageUrl      = product.Logo,
                        PaymentMethod = product.PaymentMethod,
                        Returned      = true,
                        Selected      = _worldlinePaymentManager.IsMethodEnabled(worldlinePaymentSettings, product.Id.Value)
                    });
                }

                // Enabled ids that the gateway did not return are still listed, ticked and marked
                // Returned = false, so a saved selection stays visible. For example, with enabled
                // ids 3 and 9 and products 3 and 5, id 9 is added this way.
                foreach (int id in enabled.Where(id => products.All(p => p == null || p.Id != id)))
                    model.AvailableMethods.Add(new ConfigurationModel.WorldlineMethodListModel { Id = id.ToString(CultureInfo.InvariantCulture), Description = WorldlineLocaleHelper.GetProductName(id), Returned = false, Selected = true });

                // The list counts as loaded even when every entry comes only from saved ids.
                model.MethodListLoaded = model.AvailableMethods.Any();

                if (!model.MethodListLoaded)
                    model.MethodListError = await _localizationService.GetResourceAsync(WorldlineLocaleResourceNames.NoProducts);

                // Currencies with no matching product are joined with ", " into a single warning.
                IList<string> orphans = await _worldlinePaymentManager.GetCurrenciesWithoutProductsAsync(worldlinePaymentSettings);

                if (orphans.Any())
                    model.CurrencyWarning = string.Format(await _localizationService.GetResourceAsync(WorldlineLocaleResourceNames.CurrencyNoProducts), string.Join(", ", orphans));
            }
        }

        /// <summary>
        /// Returns true only when credentials are present and the test call does not throw. When
        /// credentials are missing it returns false without touching the model, and
        /// UpdateModelAsync then reports missing credentials.
        /// </summary>
        private async Task<bool> TestConnectionAsync(ConfigurationModel model, WorldlinePaymentSettings worldlinePaymentSettings)
        {
            if (!_worldlinePaymentManager.IsConfigured(worldlinePaymentSettings))
                return false;

            try
            {
                await _worldlinePaymentManager.TestConnectionAsync(worldlinePaymentSettings);
                // The success text depends on whether the settings are in test or live mode.
                model.ConnectionStatus = await _localizationService.GetResourceAsync(_worldlinePaymentManager.IsTestMode(worldlinePaymentSettings) ? WorldlineLocaleResourceNames.ConnectionTest : WorldlineLocaleResourceNames.ConnectionLive);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception counts as a failed connection. It is logged, and its message goes
                // into the status text shown on the page.
                await _logger.ErrorAsync("Worldline connection test failed: " + ex.Message, ex, null);
                model.ConnectionFailed = true;
                model.ConnectionStatus = string.Format(await _localizationService.GetResourceAsync(WorldlineLocaleResourceNames.ConnectionFailed), ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Cleans posted method ids: it drops blank entries, trims the rest, keeps only positive
        /// integers and removes duplicates. For example, [" 5", "5", "x", "0", ""] becomes ["5"];
        /// "05" and "5" both stay, because duplicates are compared as strings.
        /// </summary>
        private static IList<string> NormalizeMethodIds(IEnumerable<string> ids)
            => (ids ?? new List<string>())
                .Where(e => !string.IsNullOrWhiteSpace(e))
                .Select(e => e.Trim())
                .Where(e => int.TryParse(e, out int id) && id > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

        /// <summary>
        /// Turns the ticked method ids into the stored EnabledMethods string. For example, with
        /// displayed 1,2,3 and selected 1,3 it returns "1,3"; with all three selected it returns
        /// "". If nothing was displayed, the selection is joined as it is.
        /// </summary>
        private string BuildEnabledMethods(ConfigurationModel model)
        {
            IList<string> selected = NormalizeMethodIds(model.SelectedMethodIds);
            IList<string> displayed = NormalizeMethodIds(model.DisplayedMethodIds);

            // An empty string is stored when every displayed method is ticked.
            if (displayed.Any() && displayed.All(id => selected.Contains(id, StringComparer.OrdinalIgnoreCase)))
                return "";

            // An empty string is also stored when nothing is ticked.
            if (!selected.Any())
                return "";

            return string.Join(",", selected);
        }

        /// <summary>
        /// Replaces angle brackets with spaces, then trims; for example, "&lt;ab&gt;" becomes " ab
        /// " and then "ab". A null value gives an empty string.
        /// </summary>
        private static string Sanitize(string? value)
            => (value ?? "").Replace('<', ' ').Replace('>', ' ').Trim();

        #endregion
    }
}
