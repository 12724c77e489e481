using MelveVo.Plugin.Misc.BaseLinker.Api;
using MelveVo.Plugin.Misc.BaseLinker.Domain;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;

namespace MelveVo.Plugin.Misc.BaseLinker.Services;

/// <summary>
/// Client of the BaseLinker push API (outgoing calls).
/// </summary>
public interface IBaseLinkerApiService
{
    /// <summary>
    /// Checks the plugin license.
    /// </summary>
    /// <returns>License status.</returns>
    Task<string> CheckLicenseAsync();

    /// <summary>
    /// Checks whether the push API is configured and active.
    /// </summary>
    /// <param name="settings">Plugin settings.</param>
    /// <returns><c>true</c> when the push API can be used.</returns>
    bool IsApiActive(BaseLinkerSettings settings);

    /// <summary>
    /// Tests the push API connection with the configured token.
    /// </summary>
    /// <param name="settings">Plugin settings.</param>
    /// <param name="storeId">Store identifier of the log record.</param>
    /// <returns>Sources keyed by identifier and the error text.</returns>
    Task<(IDictionary<int, string> Sources, string Error)> TestConnectionAsync(BaseLinkerSettings settings, int storeId);

    /// <summary>
    /// Gets the list of shop sources from BaseLinker.
    /// </summary>
    /// <param name="settings">Plugin settings.</param>
    /// <returns>Sources keyed by identifier and the error text.</returns>
    Task<(IDictionary<int, string> Sources, string Error)> GetShopSourcesAsync(BaseLinkerSettings settings);

    /// <summary>
    /// Gets the list of order statuses from BaseLinker.
    /// </summary>
    /// <param name="settings">Plugin settings.</param>
    /// <returns>Statuses and the error text.</returns>
    Task<(IList<ApiOrderStatus> Statuses, string Error)> GetOrderStatusesAsync(BaseLinkerSettings settings);

    /// <summary>
    /// Clears the cache of API responses.
    /// </summary>
    Task ClearCacheAsync();

    /// <summary>
    /// Gets the BaseLinker status identifier mapped to a shop order status.
    /// </summary>
    /// <param name="settings">Plugin settings.</param>
    /// <param name="status">Shop order status.</param>
    /// <returns>BaseLinker status identifier or 0 when not mapped.</returns>
    int GetMappedStatusId(BaseLinkerSettings settings, OrderStatus status);

    /// <summary>
    /// Adds a status update to the outgoing queue.
    /// </summary>
    /// <param name="order">Order.</param>
    /// <param name="baseLinkerStatusId">BaseLinker status identifier.</param>
    Task QueueStatusPushAsync(Order order, int baseLinkerStatusId);

    /// <summary>
    /// Adds a payment confirmation to the outgoing queue.
    /// </summary>
    /// <param name="order">Order.</param>
    Task QueuePaymentPushAsync(Order order);

    /// <summary>
    /// Adds a package update (tracking number) to the outgoing queue.
    /// </summary>
    /// <param name="order">Order.</param>
    /// <param name="shipment">Shipment.</param>
    Task QueuePackagePushAsync(Order order, Shipment shipment);

    /// <summary>
    /// Processes the pending outgoing actions.
    /// </summary>
    /// <param name="storeId">Store identifier; <c>null</c> processes all stores.</param>
    /// <param name="waitForRun">Whether to wait for a concurrent run.</param>
    /// <returns>Run result.</returns>
    Task<BaseLinkerRunResult> ProcessQueueAsync(int? storeId = null, bool waitForRun = false);

    /// <summary>
    /// Sends one order to BaseLinker immediately.
    /// </summary>
    /// <param name="order">Order.</param>
    /// <returns>Success flag and the message to show.</returns>
    Task<(bool Success, string Message)> PushNowAsync(Order order);
}
