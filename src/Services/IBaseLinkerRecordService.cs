using MelveVo.Plugin.Misc.BaseLinker.Domain;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.BaseLinker.Services;

/// <summary>
/// Synchronization record service (links, outgoing queue, payment and shipping methods).
/// </summary>
public interface IBaseLinkerRecordService
{
    /// <summary>
    /// Gets the synchronization record of a shop order.
    /// </summary>
    /// <param name="orderId">Order identifier.</param>
    /// <returns>Record or <c>null</c>.</returns>
    Task<BaseLinkerOrderLink> GetLinkByOrderIdAsync(int orderId);

    /// <summary>
    /// Gets synchronization records for the specified shop orders.
    /// </summary>
    /// <param name="orderIds">Order identifiers.</param>
    /// <returns>Records.</returns>
    Task<IList<BaseLinkerOrderLink>> GetLinksByOrderIdsAsync(int[] orderIds);

    /// <summary>
    /// Gets the synchronization record of an order imported from BaseLinker.
    /// </summary>
    /// <param name="baseLinkerOrderId">BaseLinker order identifier.</param>
    /// <returns>Record or <c>null</c>.</returns>
    Task<BaseLinkerOrderLink> GetImportedLinkByBaseLinkerIdAsync(long baseLinkerOrderId);

    /// <summary>
    /// Gets an existing synchronization record or creates a new one.
    /// </summary>
    /// <param name="orderId">Order identifier.</param>
    /// <param name="storeId">Store identifier.</param>
    /// <param name="direction">Direction used for newly created records.</param>
    /// <returns>Record.</returns>
    Task<BaseLinkerOrderLink> GetOrCreateLinkAsync(int orderId, int storeId, OrderLinkDirection direction);

    /// <summary>
    /// Inserts a synchronization record.
    /// </summary>
    /// <param name="link">Record.</param>
    Task InsertLinkAsync(BaseLinkerOrderLink link);

    /// <summary>
    /// Updates a synchronization record.
    /// </summary>
    /// <param name="link">Record.</param>
    Task UpdateLinkAsync(BaseLinkerOrderLink link);

    /// <summary>
    /// Records the export of the specified orders.
    /// </summary>
    /// <param name="orders">Orders.</param>
    Task RecordExportsAsync(IList<Order> orders);

    /// <summary>
    /// Adds an action to the outgoing queue.
    /// </summary>
    /// <param name="storeId">Store identifier.</param>
    /// <param name="orderId">Order identifier.</param>
    /// <param name="action">Action type.</param>
    /// <param name="shipmentId">Shipment identifier.</param>
    /// <param name="payload">Action data.</param>
    /// <returns><c>true</c> when the action was added.</returns>
    Task<bool> QueueAsync(int storeId, int orderId, QueueAction action, int shipmentId = 0, string payload = null);

    /// <summary>
    /// Updates an outgoing queue record.
    /// </summary>
    /// <param name="item">Queue record.</param>
    Task UpdateQueueItemAsync(BaseLinkerQueueItem item);

    /// <summary>
    /// Gets pending outgoing actions.
    /// </summary>
    /// <param name="storeId">Store identifier.</param>
    /// <param name="count">Maximum number of records.</param>
    /// <returns>Records.</returns>
    Task<IList<BaseLinkerQueueItem>> GetDueQueueItemsAsync(int storeId, int count);

    /// <summary>
    /// Gets outgoing actions of the specified order.
    /// </summary>
    /// <param name="orderId">Order identifier.</param>
    /// <returns>Records.</returns>
    Task<IList<BaseLinkerQueueItem>> GetQueueItemsByOrderIdAsync(int orderId);

    /// <summary>
    /// Counts outgoing actions by state.
    /// </summary>
    /// <param name="storeId">Store identifier; <c>null</c> counts all stores.</param>
    /// <returns>Number of pending and failed actions.</returns>
    Task<(int Pending, int Failed)> CountQueueItemsAsync(int? storeId);

    /// <summary>
    /// Deletes outgoing actions older than the specified number of days.
    /// </summary>
    /// <param name="days">Retention period in days.</param>
    Task DeleteOldQueueItemsAsync(int days);

    /// <summary>
    /// Gets an existing method by kind and key or creates a new one.
    /// </summary>
    /// <param name="kind">Method kind.</param>
    /// <param name="key">Method key (system name of the shipping or payment method).</param>
    /// <param name="name">Method name.</param>
    /// <returns>Method identifier.</returns>
    Task<int> GetOrCreateMethodIdAsync(MethodKind kind, string key, string name);

    /// <summary>
    /// Gets methods by kind.
    /// </summary>
    /// <param name="kind">Method kind.</param>
    /// <returns>Methods.</returns>
    Task<IList<BaseLinkerMethod>> GetMethodsAsync(MethodKind kind);

    /// <summary>
    /// Gets a method by identifier.
    /// </summary>
    /// <param name="id">Method identifier.</param>
    /// <returns>Method or <c>null</c>.</returns>
    Task<BaseLinkerMethod> GetMethodByIdAsync(int id);

    /// <summary>
    /// Indicates whether the link already stores the tracking number.
    /// </summary>
    /// <param name="link">Synchronization record.</param>
    /// <param name="trackingNumber">Tracking number.</param>
    /// <returns><c>true</c> when the number is already stored.</returns>
    bool HasTrackingNumber(BaseLinkerOrderLink link, string trackingNumber);

    /// <summary>
    /// Adds a tracking number to the link.
    /// </summary>
    /// <param name="link">Synchronization record.</param>
    /// <param name="trackingNumber">Tracking number.</param>
    void AddTrackingNumber(BaseLinkerOrderLink link, string trackingNumber);
}
