using MelveVo.Plugin.Misc.BaseLinker.Api;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.BaseLinker.Services;

/// <summary>
/// Order export service.
/// </summary>
public interface IBaseLinkerOrderExportService
{
    /// <summary>
    /// Returns orders for the connector.
    /// </summary>
    /// <param name="store">Store.</param>
    /// <param name="settings">Plugin settings.</param>
    /// <param name="request">Connector call data.</param>
    /// <returns>Result.</returns>
    Task<ConnectorResult> OrdersGetAsync(Store store, BaseLinkerSettings settings, ConnectorRequest request);

    /// <summary>
    /// Returns the list of shop order statuses.
    /// </summary>
    /// <param name="store">Store.</param>
    /// <param name="settings">Plugin settings.</param>
    /// <returns>Result.</returns>
    Task<ConnectorResult> StatusesListAsync(Store store, BaseLinkerSettings settings);

    /// <summary>
    /// Returns the list of delivery methods enabled in the shop.
    /// </summary>
    /// <param name="store">Store.</param>
    /// <param name="settings">Plugin settings.</param>
    /// <returns>Result.</returns>
    Task<ConnectorResult> DeliveryMethodsListAsync(Store store, BaseLinkerSettings settings);

    /// <summary>
    /// Returns the list of payment methods enabled in the shop.
    /// </summary>
    /// <param name="store">Store.</param>
    /// <param name="settings">Plugin settings.</param>
    /// <returns>Result.</returns>
    Task<ConnectorResult> PaymentMethodsListAsync(Store store, BaseLinkerSettings settings);

    /// <summary>
    /// Builds the BaseLinker order document from a shop order.
    /// </summary>
    /// <param name="order">Order.</param>
    /// <param name="store">Store.</param>
    /// <param name="settings">Plugin settings.</param>
    /// <returns>Order document.</returns>
    Task<ConnectorOrder> PrepareOrderAsync(Order order, Store store, BaseLinkerSettings settings);

    /// <summary>
    /// Gets the BaseLinker status identifier for a shop order.
    /// </summary>
    /// <param name="order">Order.</param>
    /// <returns>Status identifier.</returns>
    int GetConnectorStatusId(Order order);

    /// <summary>
    /// Gets the catalog language of a store.
    /// </summary>
    /// <param name="store">Store.</param>
    /// <param name="settings">Plugin settings.</param>
    /// <returns>Language identifier.</returns>
    Task<int> GetCatalogLanguageIdAsync(Store store, BaseLinkerSettings settings);

    /// <summary>
    /// Gets the currency used for exporting order totals.
    /// </summary>
    /// <param name="order">Order.</param>
    /// <param name="settings">Plugin settings.</param>
    /// <returns>Conversion rate and the currency code.</returns>
    Task<(decimal Rate, string Code)> GetExportCurrencyAsync(Order order, BaseLinkerSettings settings);

    /// <summary>
    /// Gets the name of a payment method.
    /// </summary>
    /// <param name="systemName">Payment method system name.</param>
    /// <param name="languageId">Shop language identifier.</param>
    /// <returns>Payment method name.</returns>
    Task<string> GetPaymentMethodNameAsync(string systemName, int languageId);
}
