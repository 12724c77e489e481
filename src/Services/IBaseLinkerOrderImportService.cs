using MelveVo.Plugin.Misc.BaseLinker.Api;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.BaseLinker.Services;

/// <summary>
/// Order import service (orderAdd).
/// </summary>
public interface IBaseLinkerOrderImportService
{
    /// <summary>
    /// Creates a shop order from data received over the connector.
    /// </summary>
    /// <param name="store">Store.</param>
    /// <param name="settings">Plugin settings.</param>
    /// <param name="request">Connector call data.</param>
    /// <returns>Creation result.</returns>
    Task<ConnectorResult> OrderAddAsync(Store store, BaseLinkerSettings settings, ConnectorRequest request);
}
