using MelveVo.Plugin.Misc.BaseLinker.Domain;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.BaseLinker.Services;

public partial class BaseLinkerApiService
{
    /// <summary>
    /// Processes the due queue items of one store.
    /// </summary>
    /// <param name="store">Store.</param>
    /// <param name="settings">Settings of the store.</param>
    /// <param name="result">Run result to add to.</param>
    private Task ProcessStoreQueueAsync(Store store, BaseLinkerSettings settings, BaseLinkerRunResult result) =>
        throw new NotImplementedException();

    /// <summary>
    /// Gets the BaseLinker order ID of an order, adding the order to BaseLinker when it is not there yet.
    /// </summary>
    /// <param name="settings">Settings of the order's store.</param>
    /// <param name="order">Order.</param>
    /// <param name="link">Synchronization link of the order, or null.</param>
    /// <returns>BaseLinker order ID.</returns>
    private Task<long> CreateOrderWithBaseLinkerOrderIdAsync(BaseLinkerSettings settings, Order order, BaseLinkerOrderLink link) =>
        throw new NotImplementedException();
}
