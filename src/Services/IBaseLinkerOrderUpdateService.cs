using MelveVo.Plugin.Misc.BaseLinker.Api;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.BaseLinker.Services;

/// <summary>
/// Order update service (orderUpdate).
/// </summary>
public interface IBaseLinkerOrderUpdateService
{
    /// <summary>
    /// Updates order data received over the connector.
    /// </summary>
    /// <param name="store">Store.</param>
    /// <param name="settings">Plugin settings.</param>
    /// <param name="request">Connector call data.</param>
    /// <returns>Update result.</returns>
    Task<ConnectorResult> OrderUpdateAsync(Store store, BaseLinkerSettings settings, ConnectorRequest request);
}
