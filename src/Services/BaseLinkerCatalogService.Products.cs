using MelveVo.Plugin.Misc.BaseLinker.Api;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.BaseLinker.Services;

public partial class BaseLinkerCatalogService
{
    /// <inheritdoc />
    public virtual Task<ConnectorResult> ProductsListAsync(Store store, BaseLinkerSettings settings, ConnectorRequest request) =>
        throw new NotImplementedException();

    /// <inheritdoc />
    public virtual Task<ConnectorResult> ProductsDataAsync(Store store, BaseLinkerSettings settings, ConnectorRequest request) =>
        throw new NotImplementedException();

    /// <summary>
    /// Loads the attribute combinations and warehouse inventory of the products.
    /// </summary>
    private Task<CatalogData> LoadDataAsync(IList<Product> products) =>
        throw new NotImplementedException();
}
