using MelveVo.Plugin.Misc.BaseLinker.Api;
using MelveVo.Plugin.Misc.BaseLinker.Models;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.BaseLinker.Services;

/// <summary>
/// Dispatcher of the BaseLinker pull connector.
/// </summary>
public interface IBaseLinkerConnectorService
{
    /// <summary>
    /// Authenticates a connector call by the store password.
    /// </summary>
    /// <param name="password">Password provided in the request.</param>
    /// <returns>The matching store and its settings.</returns>
    Task<(Store Store, BaseLinkerSettings Settings)> AuthenticateAsync(string password);

    /// <summary>
    /// Checks the plugin license.
    /// </summary>
    /// <returns>License status.</returns>
    Task<string> CheckLicenseAsync();

    /// <summary>
    /// Gets the methods supported by the plugin.
    /// </summary>
    /// <param name="settings">Plugin settings.</param>
    /// <returns>Method names.</returns>
    IList<string> GetSupportedMethods(BaseLinkerSettings settings);

    /// <summary>
    /// Indicates whether an action changes store data.
    /// </summary>
    /// <param name="action">Method name.</param>
    /// <returns><c>true</c> for write actions.</returns>
    bool IsWriteAction(string action);

    /// <summary>
    /// Executes a connector call.
    /// </summary>
    /// <param name="store">Store.</param>
    /// <param name="settings">Plugin settings.</param>
    /// <param name="request">Call data.</param>
    /// <returns>Call result.</returns>
    Task<ConnectorResult> ExecuteAsync(Store store, BaseLinkerSettings settings, ConnectorRequest request);

    /// <summary>
    /// Writes a connector call summary to the integration log.
    /// </summary>
    /// <param name="store">Store.</param>
    /// <param name="settings">Plugin settings.</param>
    /// <param name="request">Call data.</param>
    /// <param name="result">Call result.</param>
    /// <param name="errorCode">Error code.</param>
    /// <param name="errorText">Error text.</param>
    /// <param name="durationMs">Call duration in milliseconds.</param>
    Task LogCallAsync(Store store, BaseLinkerSettings settings, ConnectorRequest request, ConnectorResult result, string errorCode, string errorText, long durationMs);

    /// <summary>
    /// Checks whether an address is blocked by brute-force protection.
    /// </summary>
    /// <param name="ipAddress">Client IP address.</param>
    /// <returns><c>true</c> when blocked.</returns>
    bool IsBlocked(string ipAddress);

    /// <summary>
    /// Registers a failed authentication attempt.
    /// </summary>
    /// <param name="ipAddress">Client IP address.</param>
    Task RegisterFailureAsync(string ipAddress);

    /// <summary>
    /// Clears the attempt counters of an address.
    /// </summary>
    /// <param name="ipAddress">Client IP address.</param>
    void ResetFailures(string ipAddress);

    /// <summary>
    /// Remembers the last connector call of a store.
    /// </summary>
    /// <param name="storeId">Store identifier.</param>
    /// <param name="action">Method name.</param>
    void RememberCall(int storeId, string action);

    /// <summary>
    /// Gets the last connector call of a store.
    /// </summary>
    /// <param name="storeId">Store identifier.</param>
    /// <returns>Call time and method name or <c>null</c>.</returns>
    (DateTime When, string Action)? GetLastCall(int storeId);

    /// <summary>
    /// Runs automatic diagnostics of a store.
    /// </summary>
    /// <param name="store">Store.</param>
    /// <param name="settings">Plugin settings.</param>
    /// <returns>Self-test result.</returns>
    Task<SelfTestResult> RunSelfTestAsync(Store store, BaseLinkerSettings settings);
}
