/*
 * Registers the plugin's five controller routes with the endpoint router, all handled by the
 * WorldlinePayment controller. Route names and URL fragments come from WorldlineDefaults. Four
 * routes sit under the language route pattern from the base provider, while the webhook route is
 * mapped at a fixed URL without it.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Infrastructure;

namespace MelveVo.Plugin.Payments.WorldlinePayment;

/// <summary>
/// Represents plugin route provider
/// </summary>
public class RouteProvider : BaseRouteProvider, IRouteProvider
{
    /// <summary>
    /// Register routes
    /// </summary>
    /// <param name="endpointRouteBuilder">Route builder</param>
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        var pattern = GetLanguageRoutePattern();
        // The slash lets each URL fragment join the pattern as a sub-path instead of running into
        // its last segment.
        pattern = pattern + "/";

        // Mapped without the language pattern, so the webhook address stays the same whatever
        // language is active.
        endpointRouteBuilder.MapControllerRoute(WorldlineDefaults.WebhookRoute, WorldlineDefaults.WebhookUrl, new { controller = "WorldlinePayment", action = "Webhook" });
        endpointRouteBuilder.MapControllerRoute(WorldlineDefaults.RedirectHandlerRoute, $"{pattern}{WorldlineDefaults.RedirectHandlerUrl}", new { controller = "WorldlinePayment", action = "RedirectHandler" });
        endpointRouteBuilder.MapControllerRoute(WorldlineDefaults.StartPaymentRoute, $"{pattern}{WorldlineDefaults.StartPaymentUrl}", new { controller = "WorldlinePayment", action = "StartPayment" });
        endpointRouteBuilder.MapControllerRoute(WorldlineDefaults.ReturnHandlerRoute, $"{pattern}{WorldlineDefaults.ReturnHandlerUrl}", new { controller = "WorldlinePayment", action = "ReturnHandler" });
        endpointRouteBuilder.MapControllerRoute(WorldlineDefaults.ClientLogRoute, $"{pattern}{WorldlineDefaults.ClientLogUrl}", new { controller = "WorldlinePayment", action = "ClientLog" });
    }

    /// <summary>
    /// Gets a priority of route provider
    /// </summary>
    public int Priority => -100;
}
