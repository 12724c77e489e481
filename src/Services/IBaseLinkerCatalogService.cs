using MelveVo.Plugin.Misc.BaseLinker.Api;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.BaseLinker.Services;

/// <summary>
/// Catalog data service (products, stock, prices).
/// </summary>
public interface IBaseLinkerCatalogService
{
    /// <summary>
    /// Gets the product category tree.
    /// </summary>
    /// <param name="store">Store.</param>
    /// <param name="settings">Plugin settings.</param>
    /// <returns>Result with the category tree.</returns>
    Task<ConnectorResult> ProductsCategoriesAsync(Store store, BaseLinkerSettings settings);

    /// <summary>
    /// Lists products.
    /// </summary>
    /// <param name="store">Store.</param>
    /// <param name="settings">Plugin settings.</param>
    /// <param name="request">Connector call data.</param>
    /// <returns>Result with products.</returns>
    Task<ConnectorResult> ProductsListAsync(Store store, BaseLinkerSettings settings, ConnectorRequest request);

    /// <summary>
    /// Gets the content of the requested products.
    /// </summary>
    /// <param name="store">Store.</param>
    /// <param name="settings">Plugin settings.</param>
    /// <param name="request">Connector call data.</param>
    /// <returns>Result with product content.</returns>
    Task<ConnectorResult> ProductsDataAsync(Store store, BaseLinkerSettings settings, ConnectorRequest request);

    /// <summary>
    /// Gets product prices.
    /// </summary>
    /// <param name="store">Store.</param>
    /// <param name="settings">Plugin settings.</param>
    /// <param name="request">Connector call data.</param>
    /// <returns>Result with prices.</returns>
    Task<ConnectorResult> ProductsPricesAsync(Store store, BaseLinkerSettings settings, ConnectorRequest request);

    /// <summary>
    /// Gets product quantities.
    /// </summary>
    /// <param name="store">Store.</param>
    /// <param name="settings">Plugin settings.</param>
    /// <param name="request">Connector call data.</param>
    /// <returns>Result with quantities.</returns>
    Task<ConnectorResult> ProductsQuantityAsync(Store store, BaseLinkerSettings settings, ConnectorRequest request);

    /// <summary>
    /// Updates stock quantities.
    /// </summary>
    /// <param name="store">Store.</param>
    /// <param name="settings">Plugin settings.</param>
    /// <param name="request">Connector call data.</param>
    /// <returns>Result of the update.</returns>
    Task<ConnectorResult> ProductsQuantityUpdateAsync(Store store, BaseLinkerSettings settings, ConnectorRequest request);

    /// <summary>
    /// Updates product prices.
    /// </summary>
    /// <param name="store">Store.</param>
    /// <param name="settings">Plugin settings.</param>
    /// <param name="request">Connector call data.</param>
    /// <returns>Result of the update.</returns>
    Task<ConnectorResult> ProductsPriceUpdateAsync(Store store, BaseLinkerSettings settings, ConnectorRequest request);
}
