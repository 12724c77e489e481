using MelveVo.Plugin.Misc.BaseLinker.Api;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.BaseLinker.Services;

public partial class BaseLinkerOrderExportService
{
    /// <inheritdoc />
    public virtual Task<ConnectorResult> OrdersGetAsync(Store store, BaseLinkerSettings settings, ConnectorRequest request) =>
        throw new NotImplementedException();
}
