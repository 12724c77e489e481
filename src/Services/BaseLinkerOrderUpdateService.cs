/*
 * Handles BaseLinker order update requests. OrderUpdateAsync reads the order ids and the update
 * type, then takes a per-order lock for each order it can see and passes the order to the status,
 * paid or delivery-number handler. The handlers check the plugin settings, test mode and the order
 * state before changing anything. They add notes to one shared ConnectorResult, raise its log
 * level on problems, and record the last applied update on the order's link row. Status and
 * tracking updates use shipment helpers that create a shipment for items not yet shipped, split it
 * across warehouses, and ship or deliver it through the order processing service. Shipment
 * failures are gathered as notes instead of being thrown.
 */
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Events;
using Nop.Services.Common;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Catalog;
using Nop.Services.Shipping;
using MelveVo.Plugin.Misc.BaseLinker.Api;
using MelveVo.Plugin.Misc.BaseLinker.Domain;

namespace MelveVo.Plugin.Misc.BaseLinker.Services;

/// <summary>
/// Implements <see cref="IBaseLinkerOrderUpdateService"/> backed by the Nop order APIs.
/// </summary>
public class BaseLinkerOrderUpdateService : IBaseLinkerOrderUpdateService
{
    /// <summary>
    /// These are the accepted update_type values. OrderUpdateAsync lowercases the incoming value
    /// before comparing, so "Status" also matches. The status value also becomes the admin comment
    /// of shipments created by status updates.
    /// </summary>
    private const string UpdateTypeStatus = "status";
    private const string UpdateTypePaid = "paid";
    private const string UpdateTypeDeliveryNumber = "delivery_number";

    /// <summary>
    /// The record service reads and writes the link row that stores the last update, the courier,
    /// the tracking link and the known tracking numbers for each order.
    /// </summary>
    private readonly IBaseLinkerRecordService _recordService;
    private readonly IEventPublisher _eventPublisher;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly ILocalizationService _localizationService;
    /// <summary>
    /// The locker lets OrderUpdateAsync run only one update at a time for each order id.
    /// </summary>
    private readonly ILocker _locker;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IOrderService _orderService;
    private readonly IProductService _productService;
    private readonly IShipmentService _shipmentService;

    public BaseLinkerOrderUpdateService(
        IBaseLinkerRecordService recordService,
        IEventPublisher eventPublisher,
        IGenericAttributeService genericAttributeService,
        ILocalizationService localizationService,
        ILocker locker,
        IOrderProcessingService orderProcessingService,
        IOrderService orderService,
        IProductService productService,
        IShipmentService shipmentService)
    {
        _recordService = recordService;
        _eventPublisher = eventPublisher;
        _genericAttributeService = genericAttributeService;
        _localizationService = localizationService;
        _locker = locker;
        _orderProcessingService = orderProcessingService;
        _orderService = orderService;
        _productService = productService;
        _shipmentService = shipmentService;
    }

    /// <summary>
    /// Adds an order note.
    /// </summary>
    private async Task AddOrderNoteAsync(int orderId, string note, bool displayToCustomer = false)
    {
        // Notes are hidden from the customer by default. Only the tracking note in
        // ApplyDeliveryNumberUpdateAsync passes displayToCustomer true.
        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = orderId,
            Note = note,
            DisplayToCustomer = displayToCustomer,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Touches the mapping row and stores the basic root update fields.
    /// </summary>
    private async Task<BaseLinkerOrderLink> LinkUpdateAsync(Order order, string updateType, string updateValue)
    {
        // A link created here always uses the Exported direction. The type and value are cut to 50
        // and 400 characters. This is only called after a change was really applied, never in the
        // skip or test-mode branches.
        var link = await _recordService.GetOrCreateLinkAsync(order.Id, order.StoreId, OrderLinkDirection.Exported);
        link.LastUpdateOnUtc = DateTime.UtcNow;
        link.LastUpdateType = CommonHelper.EnsureMaximumLength(updateType, 50);
        link.LastUpdateValue = CommonHelper.EnsureMaximumLength(updateValue, 400);
        await _recordService.UpdateLinkAsync(link);

        return link;
    }

    /// <summary>
    /// Sets the order status directly and emits the status-changed event.
    /// </summary>
    private async Task ChangeOrderStatusAsync(Order order, OrderStatus status)
    {
        // The previous status is read before the assignment so that the event and the note can
        // name both statuses. The new status is written to OrderStatusId and saved before the
        // event is published.
        var previousStatus = order.OrderStatus;
        order.OrderStatusId = (int)status;
        await _orderService.UpdateOrderAsync(order);

        await _eventPublisher.PublishAsync(new OrderStatusChangedEvent(order, previousStatus));
        await AddOrderNoteAsync(order.Id, $"BaseLinker moved the order from {previousStatus} to {status}.");
    }

    /// <summary>
    /// Determines whether the optional waybill link is an absolute http(s) URL.
    /// </summary>
    private static bool IsValidTrackingUrl(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    /// <summary>
    /// Plans the warehouse breakdown of taking products from the stock.
    /// </summary>
    private async Task<IList<(int WarehouseId, int Quantity)>> PlanStockWithdrawalAsync(Product product, int quantity)
    {
        // Products without ManageStock, or kept in a single warehouse, take the whole quantity
        // from product.WarehouseId as one entry.
        if (product.ManageInventoryMethod != ManageInventoryMethod.ManageStock || !product.UseMultipleWarehouses)
            return new List<(int WarehouseId, int Quantity)> { (product.WarehouseId, quantity) };

        var inventories = await _productService.GetAllProductWarehouseInventoryRecordsAsync(product.Id);
        if (!inventories.Any())
            return new List<(int WarehouseId, int Quantity)> { (product.WarehouseId, quantity) };

        // Reserved stock is used first, largest reservation first, with ties broken by record id.
        // Whatever is left goes to the single warehouse with the most free stock (StockQuantity
        // minus ReservedQuantity). The entries are keyed by warehouse, so records in the same
        // warehouse add up.
        var plannedTaken = new Dictionary<int, int>();
        var remaining = quantity;

        foreach (var item in inventories.Where(i => i.ReservedQuantity > 0).OrderByDescending(i => i.ReservedQuantity).ThenBy(i => i.Id))
        {
            // Worked example for quantity 5. Warehouse A has stock 3 and 3 reserved, B has stock 2
            // and 1 reserved, C has stock 10 and 0 reserved. The loop takes 3 from A and 1 from B,
            // leaving 1. C has the most free stock (10), so it gets that 1. The result is A:3,
            // B:1, C:1.
            var taken = Math.Min(item.ReservedQuantity, remaining);
            plannedTaken[item.WarehouseId] = plannedTaken.GetValueOrDefault(item.WarehouseId) + taken;
            remaining -= taken;

            if (remaining == 0)
                break;
        }

        if (remaining > 0)
        {
            // The remainder is assigned even if it exceeds that warehouse's free stock. First()
            // cannot throw here because inventories was checked to be non-empty above.
            var warehouseId = inventories.OrderByDescending(i => i.StockQuantity - i.ReservedQuantity).ThenBy(i => i.Id).First().WarehouseId;
            plannedTaken[warehouseId] = plannedTaken.GetValueOrDefault(warehouseId) + remaining;
        }

        return plannedTaken.Select(part => (part.Key, part.Value)).ToList();
    }

    /// <summary>
    /// Creates a shipment with withdrawals listing the currently remaining order items.
    /// </summary>
    private async Task<Shipment> CreateShipmentForRemainingItemsAsync(Order order, string trackingNumber, string adminComment)
    {
        // Withdrawals are collected before anything is inserted, so a shipment is created only
        // when at least one item qualifies. If none do, the method returns null and nothing is
        // written.
        var withdrawals = new List<(int OrderItemId, int Quantity, int WarehouseId)>();
        decimal totalWeight = 0;

        var orderItems = await _orderService.GetOrderItemsAsync(order.Id);
        foreach (var orderItem in orderItems)
        {
            var product = await _productService.GetProductByIdAsync(orderItem.ProductId);
            // Items whose product is missing or not ship-enabled are left out of the shipment.
            if (product is not { IsShipEnabled: true })
                continue;

            // This is the quantity not yet covered by other shipments. Zero or less means the item
            // is already fully assigned.
            var addableQuantity = await _orderService.GetTotalNumberOfItemsCanBeAddedToShipmentAsync(orderItem);
            if (addableQuantity <= 0)
                continue;

            // Weight counts the whole addable quantity, and a null ItemWeight counts as 0. For
            // example, ItemWeight 1.5 with 2 addable adds 3.
            totalWeight += (orderItem.ItemWeight ?? 0) * addableQuantity;

            // One order item can become several shipment items, one per warehouse in the plan, all
            // sharing the same OrderItemId.
            foreach (var (warehouseId, quantity) in await PlanStockWithdrawalAsync(product, addableQuantity))
                withdrawals.Add((orderItem.Id, quantity, warehouseId));
        }

        if (!withdrawals.Any())
            return null;

        var shipment = new Shipment
        {
            CreatedOnUtc = DateTime.UtcNow,
            OrderId = order.Id,
            TrackingNumber = trackingNumber,
            TotalWeight = totalWeight,
            AdminComment = adminComment
        };

        // The shipment is inserted first so that shipment.Id is set before the items below refer
        // to it.
        await _shipmentService.InsertShipmentAsync(shipment);

        foreach (var (orderItemId, quantity, warehouseId) in withdrawals)
        {
            await _shipmentService.InsertShipmentItemAsync(new ShipmentItem
            {
                ShipmentId = shipment.Id,
                OrderItemId = orderItemId,
                Quantity = quantity,
                WarehouseId = warehouseId
            });
        }

        return shipment;
    }

    /// <summary>
    /// Marks a single shipment as shipped, or as ready for pickup for pickup orders.
    /// </summary>
    private async Task ApplyShippingUpdateAsync(Order order, Shipment shipment, BaseLinkerSettings settings, IList<string> notes)
    {
        // A failure is added to notes instead of being thrown, so one bad shipment does not stop
        // the other shipments or the rest of the update. The HasValue checks skip shipments that
        // are already ready or shipped, so repeating an update does not act twice on the same
        // shipment.
        try
        {
            // Pickup orders are moved to ready-for-pickup instead of shipped.
            if (order.PickupInStore)
            {
                if (!shipment.ReadyForPickupDateUtc.HasValue)
                    await _orderProcessingService.ReadyForPickupAsync(shipment, settings.NotifyCustomerAboutShipment);
            }
            else if (!shipment.ShippedDateUtc.HasValue)
            {
                await _orderProcessingService.ShipAsync(shipment, settings.NotifyCustomerAboutShipment);
            }
        }
        catch (Exception exception)
        {
            notes.Add($"BaseLinker could not ship the order {order.Id} shipment {shipment.Id}: {exception.Message}");
        }
    }

    /// <summary>
    /// Ships the undelivered shipments of the order and a new shipment for its remaining items.
    /// </summary>
    private async Task ApplyShippingUpdateAsync(Order order, BaseLinkerSettings settings, IList<string> notes)
    {
        // Delivered shipments are skipped. The other shipments go to the per-shipment overload,
        // which skips any that are already shipped or ready.
        var shipments = await _shipmentService.GetShipmentsByOrderIdAsync(order.Id);

        foreach (var shipment in shipments)
        {
            if (shipment.DeliveryDateUtc.HasValue)
                continue;

            await ApplyShippingUpdateAsync(order, shipment, settings, notes);
        }

        // A new shipment is created only when items remain unassigned. It has no tracking number
        // and is shipped right away. CreateShipmentForRemainingItemsAsync can still return null
        // when none of the remaining items are ship-enabled.
        if (!await _orderService.HasItemsToAddToShipmentAsync(order))
            return;

        var newShipment = await CreateShipmentForRemainingItemsAsync(order, null, UpdateTypeStatus);
        if (newShipment is not null)
            await ApplyShippingUpdateAsync(order, newShipment, settings, notes);
    }

    /// <summary>
    /// Moves already-shipped shipments to the delivered state.
    /// </summary>
    private async Task DeliverShippedShipmentsAsync(Order order, BaseLinkerSettings settings, IList<string> notes)
    {
        var shipments = await _shipmentService.GetShipmentsByOrderIdAsync(order.Id);

        foreach (var shipment in shipments)
        {
            // A shipment qualifies only if it reached the previous stage and is not yet delivered.
            // For pickup orders that stage is ready for pickup; for other orders it is shipped.
            // The delivered and complete paths call ApplyShippingUpdateAsync first, so shipments
            // moved forward there qualify here too.
            if (!(order.PickupInStore ? shipment.ReadyForPickupDateUtc.HasValue : shipment.ShippedDateUtc.HasValue) || shipment.DeliveryDateUtc.HasValue)
                continue;

            try
            {
                await _orderProcessingService.DeliverAsync(shipment, settings.NotifyCustomerAboutDelivery);
            }
            catch (Exception exception)
            {
                notes.Add($"BaseLinker could not mark the order {order.Id} shipment {shipment.Id} as delivered: {exception.Message}");
            }
        }
    }

    /// <summary>
    /// Applies the paid update.
    /// </summary>
    private async Task<bool> ApplyPaidUpdateAsync(Order order, string value, BaseLinkerSettings settings, ConnectorResult result)
    {
        // The checks run in this order: setting disabled, value not true, already paid, not
        // markable, test mode. Every exit returns true, so skipped orders still count toward the
        // counter. Only the CanMarkOrderAsPaid refusal raises the log level to Warning.
        if (!settings.ApplyPaidUpdates)
        {
            result.Notes.Add($"BaseLinker skipped the paid update for the order {order.Id} because the value \"{value}\" arrived while paid updates are disabled.");
            return true;
        }

        if (!ConnectorRequest.IsTrue(value))
        {
            result.Notes.Add($"BaseLinker skipped the paid update for the order {order.Id} because the value \"{value}\" does not mark the order as paid.");
            return true;
        }

        if (order.PaymentStatus == PaymentStatus.Paid)
        {
            result.Notes.Add($"BaseLinker ignored the paid update for the already paid order {order.Id}.");
            return true;
        }

        if (!_orderProcessingService.CanMarkOrderAsPaid(order))
        {
            result.Notes.Add($"BaseLinker skipped marking the order {order.Id} as paid because its payment status {order.PaymentStatus} (order status {order.OrderStatus}) does not allow it.");
            result.LogLevel = BaseLinkerLogLevel.Warning;
            return true;
        }

        if (settings.TestMode)
        {
            result.Notes.Add($"BaseLinker test mode: the order {order.Id} was not marked as paid.");
            return true;
        }

        // Only this path changes the order, and only this path updates the link row, with the raw
        // update value.
        await _orderProcessingService.MarkOrderAsPaidAsync(order);
        await AddOrderNoteAsync(order.Id, "BaseLinker marked the order as paid.");
        await LinkUpdateAsync(order, UpdateTypePaid, value);
        result.Notes.Add($"BaseLinker marked the order {order.Id} as paid.");

        return true;
    }

    /// <summary>
    /// Applies the status update.
    /// </summary>
    private async Task<bool> ApplyStatusUpdateAsync(Order order, string value, BaseLinkerSettings settings, ConnectorResult result)
    {
        // A value ParseInt cannot read becomes 0, which then goes through the same
        // registered-status check as any other id.
        var statusId = ConnectorRequest.ParseInt(value) ?? 0;

        // This is the only exit in the handlers that returns false, so an unregistered status does
        // not count toward the counter. The list mixes Nop order statuses with the plugin's
        // shipped and delivered ids.
        if (!new[] { (int)OrderStatus.Pending, (int)OrderStatus.Processing, BaseLinkerDefaults.StatusShipped, BaseLinkerDefaults.StatusDelivered, (int)OrderStatus.Complete, (int)OrderStatus.Cancelled }.Contains(statusId))
        {
            result.Notes.Add($"BaseLinker skipped the order status update for the order {order.Id}: the value \"{value}\" is not a registered order status.");
            result.LogLevel = BaseLinkerLogLevel.Warning;
            return false;
        }

        // Cancelling needs both ApplyStatusUpdates and AllowCancelOrders. Any other target needs
        // only ApplyStatusUpdates.
        if (!settings.ApplyStatusUpdates || (statusId == (int)OrderStatus.Cancelled && !settings.AllowCancelOrders))
        {
            result.Notes.Add($"BaseLinker skipped the order status update for the order {order.Id} because order status updates to {statusId} are disabled.");
            return true;
        }

        // A cancelled order accepts only another cancel, which the Cancelled case below reports as
        // ignored.
        if (order.OrderStatus == OrderStatus.Cancelled && statusId != (int)OrderStatus.Cancelled)
        {
            result.Notes.Add($"BaseLinker skipped moving the already cancelled order {order.Id} to {statusId}: Nop forbids reopening cancelled orders.");
            result.LogLevel = BaseLinkerLogLevel.Warning;
            return true;
        }

        // Test mode reports the current order and shipping status, then returns without changing
        // the order or the link.
        if (settings.TestMode)
        {
            result.Notes.Add($"BaseLinker test mode: the order {order.Id} was not moved to {statusId} (current order status {order.OrderStatus}, shipping status {order.ShippingStatus}).");
            return true;
        }

        // Collects shipment failures from the helpers. They are copied into the result after the
        // switch.
        var notes = new List<string>();
        switch (statusId)
        {
            case (int)OrderStatus.Pending:
            case (int)OrderStatus.Processing:
                // Pending and Processing are set directly. If the order already has that status,
                // the method returns before any note or link update.
                if (order.OrderStatusId == statusId)
                {
                    result.Notes.Add($"BaseLinker ignored the order status update for the order {order.Id}: the order is already {order.OrderStatus}.");
                    return true;
                }

                await ChangeOrderStatusAsync(order, (OrderStatus)statusId);

                break;

            // Shipped and delivered act on shipments only. This method does not call
            // ChangeOrderStatusAsync for them.
            case BaseLinkerDefaults.StatusShipped:
                await ApplyShippingUpdateAsync(order, settings, notes);
                await AddOrderNoteAsync(order.Id, "BaseLinker marked the order as shipped.");

                break;

            case BaseLinkerDefaults.StatusDelivered:
                await ApplyShippingUpdateAsync(order, settings, notes);
                await DeliverShippedShipmentsAsync(order, settings, notes);
                await AddOrderNoteAsync(order.Id, "BaseLinker marked the order as delivered.");

                break;

            // Complete can first ship and deliver everything, depending on
            // CompleteMarksShippedAndDelivered.
            case (int)OrderStatus.Complete:
                if (settings.CompleteMarksShippedAndDelivered)
                {
                    await ApplyShippingUpdateAsync(order, settings, notes);
                    await DeliverShippedShipmentsAsync(order, settings, notes);
                }

                // The order is reloaded so the check below sees any changes saved by the shipping
                // calls. The in-memory order is kept if the reload returns null.
                order = await _orderService.GetOrderByIdAsync(order.Id) ?? order;

                // Orders that are already complete or cancelled are left unchanged, and only a
                // note is added.
                if (order.OrderStatus != OrderStatus.Complete && order.OrderStatus != OrderStatus.Cancelled)
                    await ChangeOrderStatusAsync(order, OrderStatus.Complete);
                else
                    await AddOrderNoteAsync(order.Id, $"BaseLinker left the order in the status {order.OrderStatus}.");

                break;

            case (int)OrderStatus.Cancelled:
                if (order.OrderStatus == OrderStatus.Cancelled)
                {
                    result.Notes.Add($"BaseLinker ignored cancelling the already cancelled order {order.Id}.");
                    return true;
                }

                // If CanCancelOrder refuses, the result gets a Warning, but the method still
                // returns true so the order is counted.
                if (!_orderProcessingService.CanCancelOrder(order))
                {
                    result.Notes.Add($"BaseLinker skipped cancelling the order {order.Id} because its state does not allow cancellation.");
                    result.LogLevel = BaseLinkerLogLevel.Warning;
                    return true;
                }

                await _orderProcessingService.CancelOrderAsync(order, settings.NotifyCustomerAboutCancellation);
                await AddOrderNoteAsync(order.Id, "BaseLinker cancelled the order.");

                break;
        }

        // Each collected shipment failure raises the log level to Warning. This loop is reached by
        // every case that did not return early.
        foreach (var note in notes)
        {
            result.Notes.Add(note);
            result.LogLevel = BaseLinkerLogLevel.Warning;
        }

        // The link stores the raw value, while the summary note reports the parsed statusId.
        await LinkUpdateAsync(order, UpdateTypeStatus, value);
        result.Notes.Add($"BaseLinker moved the order {order.Id} to {statusId}.");

        return true;
    }

    /// <summary>
    /// Applies the delivery number update.
    /// </summary>
    private async Task<bool> ApplyDeliveryNumberUpdateAsync(Order order, string value, string courier, string trackingUrl, BaseLinkerSettings settings, ConnectorResult result)
    {
        // The number is trimmed only after the empty check. For example, "  " is skipped as empty,
        // and " AB12 " becomes "AB12".
        var number = value;
        if (!settings.ApplyTrackingNumbers)
        {
            result.Notes.Add($"BaseLinker skipped the tracking number update for the order {order.Id} because tracking numbers are disabled.");
            return true;
        }

        if (string.IsNullOrWhiteSpace(number))
        {
            result.Notes.Add($"BaseLinker skipped the tracking number update for the order {order.Id} because the supplied number is empty.");
            return true;
        }

        number = number.Trim();

        // A number counts as known if the link row has it or any existing shipment's trimmed
        // tracking number matches it, ignoring case. For example, "AB12" matches a shipment with
        // "ab12 ".
        var link = await _recordService.GetLinkByOrderIdAsync(order.Id);
        var existingShipments = await _shipmentService.GetShipmentsByOrderIdAsync(order.Id);

        if (_recordService.HasTrackingNumber(link, number) || existingShipments.Any(shipment => number.Equals(shipment.TrackingNumber?.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            result.Notes.Add($"BaseLinker ignored the tracking number {number} for the order {order.Id} because it was already knows the number.");
            return true;
        }

        // The duplicate check runs first, so a number already known on a cancelled order is
        // reported as ignored, without a warning.
        if (order.OrderStatus == OrderStatus.Cancelled)
        {
            result.Notes.Add($"BaseLinker skipped the tracking number {number} for the order {order.Id} because the order is cancelled.");
            result.LogLevel = BaseLinkerLogLevel.Warning;
            return true;
        }

        if (settings.TestMode)
        {
            result.Notes.Add($"BaseLinker test mode: the order {order.Id} number {number} (courier {courier}) was not registered.");
            return true;
        }

        // Trim only removes outer whitespace. With an empty courier and link, the comment is just
        // "BaseLinker tracking:".
        var comment = $"BaseLinker tracking: {courier} {trackingUrl}".Trim();
        var notes = new List<string>();
        Shipment shipment = null;

        // The number is placed in up to three ways, each tried only while shipment is still null.
        // First, a new shipment for unassigned items. Second, the oldest existing shipment that is
        // unshipped, undelivered and has no number. Third, an order note plus a comment on the
        // newest shipment.
        if (await _orderService.HasItemsToAddToShipmentAsync(order))
        {
            shipment = await CreateShipmentForRemainingItemsAsync(order, number, comment);
            if (shipment is not null)
            {
                // A new shipment for a pickup order gets only a note and is not marked ready for
                // pickup. For other orders it is shipped immediately.
                if (order.PickupInStore)
                {
                    await AddOrderNoteAsync(order.Id, $"BaseLinker created the shipment {shipment.Id} with the tracking number {number} and the order is ready for pickup.");
                }
                else
                {
                    await ApplyShippingUpdateAsync(order, shipment, settings, notes);
                }
            }
        }

        if (shipment is null)
        {
            // The oldest matching shipment is chosen by Id, so several empty shipments are filled
            // one per update.
            shipment = existingShipments
                .Where(item => item.ShippedDateUtc is null && item.DeliveryDateUtc is null && string.IsNullOrWhiteSpace(item.TrackingNumber))
                .OrderBy(item => item.Id)
                .FirstOrDefault();

            if (shipment is not null)
            {
                shipment.TrackingNumber = number;
                shipment.AdminComment = string.IsNullOrWhiteSpace(shipment.AdminComment) ? comment : shipment.AdminComment + Environment.NewLine + comment;
                await _shipmentService.UpdateShipmentAsync(shipment);

                // The tracking-number event is published only for an existing shipment updated
                // here. The new shipment created above does not publish it from this method.
                await _eventPublisher.PublishAsync(new ShipmentTrackingNumberSetEvent(shipment));
                // As above, pickup shipments are not moved forward here.
                if (!order.PickupInStore)
                    await ApplyShippingUpdateAsync(order, shipment, settings, notes);
            }
        }

        if (shipment is null)
        {
            await AddOrderNoteAsync(order.Id, $"BaseLinker courier {courier} {number} {trackingUrl}".Trim());
            // The newest shipment gets only a comment; its TrackingNumber stays unchanged. It is
            // still reported in the result and gets the courier attributes below. With no
            // shipments at all, only the order note holds the number.
            shipment = existingShipments.OrderByDescending(item => item.Id).FirstOrDefault();
            if (shipment is not null)
            {
                var shipmentComment = $"BaseLinker tracking: {courier} {number} {trackingUrl}".Trim();
                shipment.AdminComment = string.IsNullOrWhiteSpace(shipment.AdminComment) ? shipmentComment : shipment.AdminComment + Environment.NewLine + shipmentComment;
                await _shipmentService.UpdateShipmentAsync(shipment);
            }
        }

        if (shipment is not null)
        {
            // Null courier or link values are stored as empty strings.
            await _genericAttributeService.SaveAttributeAsync(shipment, BaseLinkerDefaults.ShipmentCourierAttribute, courier ?? string.Empty);
            await _genericAttributeService.SaveAttributeAsync(shipment, BaseLinkerDefaults.ShipmentTrackingUrlAttribute, trackingUrl ?? string.Empty);
        }

        // The link is updated on every path that reaches this point, even when no shipment was
        // found. The number is added to the same link that HasTrackingNumber checks above.
        var record = await _recordService.GetOrCreateLinkAsync(order.Id, order.StoreId, OrderLinkDirection.Exported);
        _recordService.AddTrackingNumber(record, number);
        record.CourierName = CommonHelper.EnsureMaximumLength(courier, 400);
        record.TrackingUrl = CommonHelper.EnsureMaximumLength(trackingUrl, 1000);
        record.LastUpdateOnUtc = DateTime.UtcNow;
        record.LastUpdateType = UpdateTypeDeliveryNumber;
        record.LastUpdateValue = CommonHelper.EnsureMaximumLength(number, 400);
        await _recordService.UpdateLinkAsync(record);

        if (settings.AddTrackingNoteForCustomer)
        {
            // The template comes from the customer's language, with {0} as courier, {1} as number
            // and {2} as link. A template that string.Format cannot use throws FormatException,
            // and the plain joined text is used instead. This note is visible to the customer.
            var template = await _localizationService.GetResourceAsync(
                BaseLinkerDefaults.Localization.TrackingNumberPatternAdd,
                order.CustomerLanguageId);
            string note;
            try
            {
                note = string.Format(template, courier ?? string.Empty, number, trackingUrl ?? string.Empty).Trim();
            }
            catch (FormatException)
            {
                note = $"{courier} {number} {trackingUrl}".Trim();
            }
            await AddOrderNoteAsync(order.Id, note, displayToCustomer: true);
        }

        foreach (var note in notes)
        {
            result.Notes.Add(note);
            result.LogLevel = BaseLinkerLogLevel.Warning;
        }

        // The shipment id is added only when a shipment was chosen or created.
        result.Notes.Add($"BaseLinker registered for the order {order.Id} the tracking number {number} (courier {courier}){(shipment is null ? string.Empty : $" in shipment {shipment.Id}")}.");

        return true;
    }

    /// <summary>
    /// Processes a BaseLinker order update request.
    /// </summary>
    public virtual async Task<ConnectorResult> OrderUpdateAsync(
        Store store,
        BaseLinkerSettings settings,
        ConnectorRequest request)
    {
        // Several parameter names are tried for the order ids. The update type is trimmed and
        // lowercased, and missing values become empty strings.
        var orderIds = request.GetFirst("orders_ids", "order_ids", "orders_id", "orderId", "order_id");
        var updateType = request.Get("update_type")?.Trim().ToLowerInvariant() ?? string.Empty;
        var updateValue = request.Get("update_value")?.Trim() ?? string.Empty;
        var courier = request.GetFirst("delivery_method_name", "courier") ?? string.Empty;
        var trackingUrl = request.Get("tracking_url")?.Trim() ?? string.Empty;

        // An unsupported type, including an empty one, throws before any order is read.
        if (updateType != UpdateTypeStatus && updateType != UpdateTypePaid && updateType != UpdateTypeDeliveryNumber)
            throw new ConnectorException(BaseLinkerDefaults.ErrorBadParameters, $"Unsupported update_type value \"{updateType}\". Supported values are: status, paid, delivery_number.");

        var result = new ConnectorResult { LogType = BaseLinkerLogType.OrderUpdate, IsWrite = true };

        // An invalid or over-long tracking link is dropped with a warning. The update continues
        // with an empty link instead of failing.
        if (!string.IsNullOrEmpty(trackingUrl) && (!IsValidTrackingUrl(trackingUrl) || trackingUrl.Length > 1000))
        {
            result.Notes.Add($"BaseLinker ignored the invalid tracking link \"{CommonHelper.EnsureMaximumLength(trackingUrl, 100)}\": only http(s) URLs up to 1000 characters are accepted.");
            result.LogLevel = BaseLinkerLogLevel.Warning;
            trackingUrl = string.Empty;
        }

        // Ids are split on commas, semicolons and spaces. Entries that ParseInt does not turn into
        // a positive number are dropped, and duplicates are removed. For example, "12, 7;12,-3"
        // gives [12, 7].
        var orderIdList = (orderIds ?? string.Empty).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(ConnectorRequest.ParseInt)
            .Where(id => id > 0)
            .Select(id => id.Value)
            .Distinct()
            .ToList();

        if (!orderIdList.Any())
            throw new ConnectorException(BaseLinkerDefaults.ErrorBadParameters, "An empty orders_ids parameter was supplied.");

        // counter counts orders whose handler returned true. found counts orders that passed the
        // visibility check.
        var counter = 0;
        var found = 0;

        foreach (var orderId in orderIdList)
        {
            var order = await _orderService.GetOrderByIdAsync(orderId);
            // Missing, deleted and other-store orders are all reported as unknown and do not count
            // toward found. Other-store orders are rejected only when ExportOrdersOfAllStores is
            // off.
            if (order is null || order.Deleted || (!settings.ExportOrdersOfAllStores && order.StoreId != store.Id))
            {
                result.Notes.Add($"BaseLinker ignored the unknown order {orderId}.");
                result.LogLevel = BaseLinkerLogLevel.Warning;

                continue;
            }

            found++;

            var counted = false;

            var lockTaken = false;

            // The lock is tried up to three times, 500 ms apart. The key is per order id, so
            // updates to different orders do not wait on each other.
            for (var attempt = 1; attempt <= 3 && !lockTaken; attempt++)
            {
                lockTaken = await _locker.PerformActionWithLockAsync(
                    $"BaseLinker.Order.{orderId}",
                    BaseLinkerDefaults.OrderLockTime,
                    async () =>
                    {
                        // The order is reloaded inside the lock so the handler sees changes saved
                        // by an update that held the lock before. If the reload returns null, the
                        // first loaded order is used.
                        var currentOrder = await _orderService.GetOrderByIdAsync(orderId) ?? order;

                        // Handler exceptions are caught inside the lock action. The order is then
                        // not counted and the log level becomes Error, while the lock still counts
                        // as taken and the loop moves on to the next order.
                        try
                        {
                            // The validation above means the default branch can only be
                            // delivery_number.
                            counted = updateType switch
                            {
                                UpdateTypeStatus => await ApplyStatusUpdateAsync(currentOrder, updateValue, settings, result),
                                UpdateTypePaid => await ApplyPaidUpdateAsync(currentOrder, updateValue, settings, result),
                                _ => await ApplyDeliveryNumberUpdateAsync(currentOrder, updateValue, courier, trackingUrl, settings, result)
                            };
                        }
                        catch (Exception exception)
                        {
                            result.Notes.Add($"BaseLinker could not update the order {orderId} with {updateType} \"{updateValue}\": {exception.Message}");
                            result.LogLevel = BaseLinkerLogLevel.Error;
                        }
                    });

                if (!lockTaken && attempt < 3)
                    await Task.Delay(500);
            }

            // Reached only after all three attempts failed to get the lock. The order is reported
            // as an Error and not counted.
            if (!lockTaken)
            {
                result.Notes.Add($"BaseLinker ignored the order {orderId} update {updateType} with value \"{updateValue}\": another update was already running for this order.");
                result.LogLevel = BaseLinkerLogLevel.Error;
            }
            else if (counted)
            {
                counter++;
            }
        }

        // This throws only when no supplied id matched a visible order. If some matched, a result
        // with warnings is returned instead.
        if (found == 0)
            throw new ConnectorException(BaseLinkerDefaults.ErrorOrderNotFound, $"No supplied order ({string.Join(", ", orderIdList)}) was found.");

        // The response holds only the counter. OrderId is set only when a single order was
        // requested; otherwise it is 0.
        result.Response = new JObject { ["counter"] = counter };
        result.Count = counter;
        result.OrderId = orderIdList.Count == 1 ? orderIdList[0] : 0;
        // The summary ends with every note joined by commas, so its length grows with the number
        // of notes.
        result.Summary = $"BaseLinker order update {updateType} with value \"{updateValue}\"" +
            $"{(string.IsNullOrEmpty(courier) ? string.Empty : $" (courier {courier})")} affected {counter} of " +
            $"{orderIdList.Count} requested orders." +
            (settings.TestMode ? " Test mode was enabled and nothing was changed." : string.Empty) +
            $" Applied {string.Join(", ", result.Notes)}";

        return result;
    }
}
