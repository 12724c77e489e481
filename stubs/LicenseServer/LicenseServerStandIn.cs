// Stand-in of the plugin vendor's licence server (BaseLinkerDefaults.LicenseServerUrl): it refuses every
// request and never grants a licence.
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Nop.Web.OutsideServers;

/// <summary>
/// Licence server stand-in: every request is refused.
/// </summary>
public class LicenseServerStandIn
{
    public const string RefusalMessage = "The licence server stand-in refuses every request: no licence is granted here.";

    /// <summary>
    /// Refuses the request (403 with a JSON "message").
    /// </summary>
    public Task<HttpResponseMessage> HandleAsync(HttpRequestMessage request) =>
        Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden)
        {
            RequestMessage = request,
            Content = new StringContent(JsonConvert.SerializeObject(new { message = RefusalMessage }), Encoding.UTF8, "application/json")
        });
}
