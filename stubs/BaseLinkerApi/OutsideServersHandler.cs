// Stand-in routing of outside servers: requests for BaseLinker's API host and the licence server's host are
// answered in-process; every other request (e.g. the self-test calling the shop's own connector) passes on.
using MelveVo.Plugin.Misc.BaseLinker;

namespace Nop.Web.OutsideServers;

/// <summary>
/// Message handler that keeps the plugin's outside requests on this machine.
/// </summary>
public class OutsideServersHandler : DelegatingHandler
{
    private static readonly string ApiHost = new Uri(BaseLinkerDefaults.ApiUrl).Host;
    private static readonly string LicenseHost = new Uri(BaseLinkerDefaults.LicenseServerUrl).Host;

    private readonly BaseLinkerApiReplacement _api;
    private readonly LicenseServerStandIn _licenseServer;

    public OutsideServersHandler(BaseLinkerApiReplacement api, LicenseServerStandIn licenseServer)
    {
        _api = api;
        _licenseServer = licenseServer;
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var host = request.RequestUri?.Host;

        if (string.Equals(host, ApiHost, StringComparison.OrdinalIgnoreCase))
            return _api.HandleAsync(request);

        if (string.Equals(host, LicenseHost, StringComparison.OrdinalIgnoreCase))
            return _licenseServer.HandleAsync(request);

        return base.SendAsync(request, cancellationToken);
    }
}
