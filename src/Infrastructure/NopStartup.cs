using MelveVo.Plugin.Misc.BaseLinker.Api;
using MelveVo.Plugin.Misc.BaseLinker.Factories;
using MelveVo.Plugin.Misc.BaseLinker.Logger;
using MelveVo.Plugin.Misc.BaseLinker.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.BaseLinker.Infrastructure;

/// <summary>
/// Registers the services of the plugin.
/// </summary>
public class NopStartup : INopStartup
{
    /// <summary>
    /// Add and configure any of the middleware
    /// </summary>
    /// <param name="services">Collection of service descriptors</param>
    /// <param name="configuration">Configuration of the application</param>
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<IBaseLinkerApiService, BaseLinkerApiService>();
        services.AddScoped<IBaseLinkerCatalogService, BaseLinkerCatalogService>();
        services.AddScoped<IBaseLinkerConnectorService, BaseLinkerConnectorService>();
        services.AddScoped<IBaseLinkerLogService, BaseLinkerLogService>();
        services.AddScoped<IBaseLinkerOrderExportService, BaseLinkerOrderExportService>();
        services.AddScoped<IBaseLinkerOrderImportService, BaseLinkerOrderImportService>();
        services.AddScoped<IBaseLinkerOrderUpdateService, BaseLinkerOrderUpdateService>();
        services.AddScoped<IBaseLinkerRecordService, BaseLinkerRecordService>();
        services.AddScoped<BaseLinkerModelFactory>();
        services.AddScoped<TestDataPlugin>();

        // the debug log file is written only when showDebugInfo (saved for all stores) is on
        services.AddScoped(serviceProvider => new ZENDATRALogger(serviceProvider.GetRequiredService<ISettingService>()
            .LoadSettingAsync<BaseLinkerSettings>().GetAwaiter().GetResult().showDebugInfo));

        services.AddHttpClient<BaseLinkerApiClient>();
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
