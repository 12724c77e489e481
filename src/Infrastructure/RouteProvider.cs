using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Misc.BaseLinker.Infrastructure;

/// <summary>
/// Routes of the connector and of the configuration page.
/// </summary>
public class RouteProvider : IRouteProvider
{
    /// <summary>
    /// Register routes
    /// </summary>
    /// <param name="endpointRouteBuilder">Route builder</param>
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        endpointRouteBuilder.MapControllerRoute(name: BaseLinkerDefaults.ConnectorRouteName,
            pattern: BaseLinkerDefaults.ConnectorPath,
            defaults: new { controller = "BaseLinkerConnector", action = "Index" });

        endpointRouteBuilder.MapControllerRoute(name: BaseLinkerDefaults.ConnectorPhpRouteName,
            pattern: BaseLinkerDefaults.ConnectorPhpPath,
            defaults: new { controller = "BaseLinkerConnector", action = "Index" });

        // the page BaseLinkerPlugin.GetConfigurationPageUrl names
        endpointRouteBuilder.MapControllerRoute(name: "MelveVo.BaseLinker.Configure",
            pattern: "Plugins/ZENDATRA/BaseLinker/Configure",
            defaults: new { controller = "BaseLinkerSettings", action = "Configure", area = AreaNames.ADMIN });
    }

    /// <summary>
    /// Gets a priority of route provider
    /// </summary>
    public int Priority => 0;
}
