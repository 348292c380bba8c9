using MelveVo.Plugin.Payments.WorldlinePayment.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Infrastructure;

/// <summary>
/// Represents object for the configuring plugin services on application startup
/// </summary>
public class NopStartup : INopStartup
{
    /// <summary>
    /// Add and configure the plugin's services
    /// </summary>
    /// <param name="services">Collection of service descriptors</param>
    /// <param name="configuration">Configuration of the application</param>
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<ZENDATRALogger>();
        services.AddScoped<TestDataPlugin>();
        services.AddScoped<IWorldlineApiClient, WorldlineApiClient>();
        services.AddScoped<IWorldlinePaymentManager, WorldlinePaymentManager>();
    }

    /// <summary>
    /// Configure the using of added middleware
    /// </summary>
    /// <param name="application">Builder for configuring an application's request pipeline</param>
    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// Gets order of this startup configuration implementation
    /// </summary>
    public int Order => 3000;
}
