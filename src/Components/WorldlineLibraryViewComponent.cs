/*
 * Renders a view that loads the Worldline tokenizer script, but only when three checks pass in
 * order: the widget zone is the one before the closing body tag, the current store's settings use
 * direct checkout and are configured, and the route action name contains SelectPaymentMethod. Any
 * failed check returns empty content. The sandbox setting picks the script URL.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;
using MelveVo.Plugin.Payments.WorldlinePayment.Services;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Components
{
    [ViewComponent(Name = "WorldlineLibrary")]
    public class WorldlineLibraryViewComponent : NopViewComponent
    {
        private readonly IWorldlinePaymentManager _worldlinePaymentManager;
        private readonly IStoreContext _storeContext;
        private readonly WorldlinePaymentSettings _worldlinePaymentSettings;
        private readonly bool _showDebugInfo;
        private readonly ZENDATRALogger _zendatraLogger;

        public WorldlineLibraryViewComponent(IWorldlinePaymentManager worldlinePaymentManager,
            IStoreContext storeContext,
            WorldlinePaymentSettings worldlinePaymentSettings,
            ZENDATRALogger zendatraLogger)
        {
            _worldlinePaymentManager = worldlinePaymentManager;
            _storeContext = storeContext;
            _worldlinePaymentSettings = worldlinePaymentSettings;
            // The debug flag comes from the injected settings once, at construction, not from the
            // per-store settings loaded in InvokeAsync.
            _showDebugInfo = worldlinePaymentSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        private async Task LogDebugAsync(string message)
        {
            // Logging is skipped when debug output is off or no logger was injected.
            if (_showDebugInfo && _zendatraLogger != null)
                await _zendatraLogger.LogMessageAsync(message);
        }

        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
        {
            // The comparison ignores case.
            if (!string.Equals(widgetZone, PublicWidgetZones.BodyEndHtmlTagBefore,
                StringComparison.InvariantCultureIgnoreCase))
                return Content("");

            var store = await _storeContext.GetCurrentStoreAsync();
            var settings = await _worldlinePaymentManager.LoadSettingsAsync(store.Id);

            if (settings.PaymentFlow != Domain.PaymentFlow.DirectCheckout || !_worldlinePaymentManager.IsConfigured(settings))
                return Content("");

            var actionName = "";
            // A missing action value becomes an empty string, and a non-string value's failed cast
            // is swallowed, so the check below returns empty content.
            try { actionName = (string)(RouteData.Values["action"] ?? ""); } catch { }
            // A case-insensitive substring match, so any action name containing
            // SelectPaymentMethod passes.
            if (actionName.IndexOf("SelectPaymentMethod", StringComparison.InvariantCultureIgnoreCase) < 0)
                return Content("");

            var scriptUrl = WorldlineDefaults.GetTokenizerScriptUrl(settings.UseSandbox);
            if (_showDebugInfo)
                await LogDebugAsync($"[VC] Loading Worldline script on {actionName}, url: {scriptUrl}");
            // The script URL string is passed as the view's model.
            return View(PluginLog.Folder + "/Views/Components/LoadScript.cshtml", scriptUrl);
        }
    }
}
