/*
 * Turns store order and shipment events into queued outbound operations (status, payment and
 * package pushes) through the API service. Each handler runs inside GuardEventAsync, so a failure
 * is logged and never reaches the code that raised the event. Each handler then asks
 * GetSettingsForOrderAsync for the order's store settings; a null result means "do not sync" and
 * ends the handler. Each push type is then gated by its own setting flag. The order service loads
 * the order for shipment events, and the record service's stored link stops a tracking number from
 * being pushed twice.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.BaseLinker.Logger;
using MelveVo.Plugin.Misc.BaseLinker.Services;
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.BaseLinker;

/// <summary>
/// Reacts to order and shipment events and enqueues BaseLinker operations.
/// </summary>
public class OrderEventConsumer :
    IConsumer<OrderStatusChangedEvent>,
    IConsumer<OrderPaidEvent>,
    IConsumer<ShipmentSentEvent>,
    IConsumer<ShipmentDeliveredEvent>,
    IConsumer<ShipmentTrackingNumberSetEvent>
{
    /// <summary>
    /// Used only by GuardEventAsync to record swallowed exceptions.
    /// </summary>
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly IBaseLinkerApiService _baseLinkerApiService;
    private readonly IBaseLinkerRecordService _recordService;
    /// <summary>
    /// Read to detect the marker that inbound imports place in the current request's Items.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IOrderService _orderService;
    private readonly ISettingService _settingService;

    public OrderEventConsumer(
        ZENDATRALogger zendatraLogger,
        IBaseLinkerApiService apiService,
        IBaseLinkerRecordService recordService,
        IHttpContextAccessor httpContextAccessor,
        IOrderService orderService,
        ISettingService settingService)
    {
        _zendatraLogger = zendatraLogger;
        _baseLinkerApiService = apiService;
        _recordService = recordService;
        _httpContextAccessor = httpContextAccessor;
        _orderService = orderService;
        _settingService = settingService;
    }

    /// <summary>
    /// Loads settings for the order's store and returns them when eligible for outbound sync.
    /// </summary>
    private async Task<BaseLinkerSettings> GetSettingsForOrderAsync(Order order)
    {
        // A null order yields null settings, so shipment handlers can pass the result of a lookup
        // by id straight in and rely on the null check that follows.
        if (order is null)
        {
            return null;
        }

        // Skip updates that belong to an inbound import.
        if (_httpContextAccessor.HttpContext?.Items.ContainsKey(BaseLinkerDefaults.InboundContextKey) == true)
        {
            return null;
        }

        // Settings are loaded per store, so two stores can have different push flags and status
        // mappings.
        var settings = await _settingService.LoadSettingAsync<BaseLinkerSettings>(order.StoreId);

        // When the API is not active for this store, callers get null and skip the push, exactly
        // as for an inbound update.
        return _baseLinkerApiService.IsApiActive(settings) ? settings : null;
    }

    /// <summary>
    /// Wraps an event handler so an unexpected error never escapes into request processing.
    /// </summary>
    private async Task GuardEventAsync(string eventName, Func<Task> action)
    {
        try
        {
            // Everything awaited here is covered, including the queueing calls, so errors from
            // settings, lookups or the API service are all caught below.
            await action();
        }
        catch (Exception ex)
        {
            // The exception is only logged and then swallowed, so the caller continues as if the
            // handler had succeeded.
            await _zendatraLogger.LogMessageAsync($"Synchronizacja BaseLinker - {eventName} (błąd nie blokuje procesu): {ex.Message}");
        }
    }

    /// <inheritdoc />
    public async Task HandleEventAsync(OrderStatusChangedEvent eventMessage)
    {
        await GuardEventAsync(nameof(OrderStatusChangedEvent), async () =>
        {
            var order = eventMessage.Order;
            // A status "change" to the same value, such as Pending to Pending, is ignored so no
            // duplicate status push is queued.
            if (order is null || order.OrderStatus == eventMessage.PreviousOrderStatus)
            {
                return;
            }

            var settings = await GetSettingsForOrderAsync(order);
            if (settings is not { PushOrderStatus: true })
            {
                return;
            }

            // The local order status is turned into a remote status id through the store's mapping
            // before it is queued.
            await _baseLinkerApiService.QueueStatusPushAsync(order, _baseLinkerApiService.GetMappedStatusId(settings, order.OrderStatus));
        });
    }

    /// <inheritdoc />
    public async Task HandleEventAsync(OrderPaidEvent eventMessage)
    {
        await GuardEventAsync(nameof(OrderPaidEvent), async () =>
        {
            var order = eventMessage.Order;

            // A null order passes through here and comes back as null settings, which ends the
            // handler.
            var settings = await GetSettingsForOrderAsync(order);
            if (settings is not { PushPayment: true })
            {
                return;
            }

            await _baseLinkerApiService.QueuePaymentPushAsync(order);
        });
    }

    /// <inheritdoc />
    public async Task HandleEventAsync(ShipmentSentEvent eventMessage)
    {
        await GuardEventAsync(nameof(ShipmentSentEvent), async () =>
        {
            var shipment = eventMessage.Shipment;
            if (shipment is null)
            {
                return;
            }

            // The order can be null if the id does not resolve; GetSettingsForOrderAsync then
            // returns null.
            var order = await _orderService.GetOrderByIdAsync(shipment.OrderId);

            var settings = await GetSettingsForOrderAsync(order);
            if (settings is null)
            {
                return;
            }

            // Both checks below run independently, so one event can queue a package push and a
            // status push. A package is only sent when a tracking number already exists.
            if (settings.PushShipments && !string.IsNullOrWhiteSpace(shipment.TrackingNumber))
            {
                await _baseLinkerApiService.QueuePackagePushAsync(order, shipment);
            }

            // The order-level shipping status must be Shipped. For a PartiallyShipped order,
            // sending one shipment queues no status push.
            if (settings.PushOrderStatus && order.ShippingStatus == ShippingStatus.Shipped)
            {
                await _baseLinkerApiService.QueueStatusPushAsync(order, settings.StatusIdShipped);
            }
        });
    }

    /// <inheritdoc />
    public async Task HandleEventAsync(ShipmentDeliveredEvent eventMessage)
    {
        await GuardEventAsync(nameof(ShipmentDeliveredEvent), async () =>
        {
            var shipment = eventMessage.Shipment;
            if (shipment is null)
            {
                return;
            }

            var order = await _orderService.GetOrderByIdAsync(shipment.OrderId);

            var settings = await GetSettingsForOrderAsync(order);
            // The || short-circuits, so a null order (null settings) returns before
            // order.ShippingStatus is read.
            if (settings is not { PushOrderStatus: true } || order.ShippingStatus != ShippingStatus.Delivered)
            {
                return;
            }

            await _baseLinkerApiService.QueueStatusPushAsync(order, settings.StatusIdDelivered);
        });
    }

    /// <inheritdoc />
    public async Task HandleEventAsync(ShipmentTrackingNumberSetEvent eventMessage)
    {
        await GuardEventAsync(nameof(ShipmentTrackingNumberSetEvent), async () =>
        {
            var shipment = eventMessage.Shipment;
            // Shipments without a shipped date are skipped. If the tracking number is set before
            // sending, the ShipmentSentEvent handler pushes the package instead.
            if (shipment is null || shipment.ShippedDateUtc is null || string.IsNullOrWhiteSpace(shipment.TrackingNumber))
            {
                return;
            }

            var order = await _orderService.GetOrderByIdAsync(shipment.OrderId);

            var settings = await GetSettingsForOrderAsync(order);
            if (settings is not { PushShipments: true })
            {
                return;
            }

            var link = await _recordService.GetLinkByOrderIdAsync(order.Id);
            // If the order's stored link already holds this tracking number, nothing is queued,
            // which avoids pushing the same package twice.
            if (_recordService.HasTrackingNumber(link, shipment.TrackingNumber))
            {
                return;
            }

            await _baseLinkerApiService.QueuePackagePushAsync(order, shipment);
        });
    }
}
