/*
 * Answers the connector's order export request with one page of shop orders shaped by
 * PrepareOrderAsync and keyed by order id. Settings choose the statuses, start date and store
 * scope, and whether orders imported from BaseLinker are left out. Request parameters then narrow
 * the orders by time, id and payment, and the exported orders are recorded unless the request is
 * marked as having no side effects.
 */
using System.Globalization;
using MelveVo.Plugin.Misc.BaseLinker.Api;
using MelveVo.Plugin.Misc.BaseLinker.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace MelveVo.Plugin.Misc.BaseLinker.Services;

public partial class BaseLinkerOrderExportService
{
    /// <inheritdoc />
    public virtual async Task<ConnectorResult> OrdersGetAsync(Store store, BaseLinkerSettings settings, ConnectorRequest request)
    {
        // Times are Unix seconds, and date_from serves as the fallback for time_from; a value of 0
        // adds no condition.
        var timeFrom = request.GetLong("time_from", request.GetLong("date_from"));
        var idFrom = request.GetInt("id_from");
        var orderId = request.GetInt("order_id");
        var onlyPaid = request.GetFlag("only_paid");
        var page = Math.Max(1, request.GetInt("page", 1));
        var statusIds = ResolveExportStatusIds(settings);
        var exportFrom = settings.ExportFromDateUtc;

        var query = _orderRepository.Table
            .Where(order => !order.Deleted && statusIds.Contains(order.OrderStatusId) && order.CreatedOnUtc >= exportFrom);

        if (!settings.ExportOrdersOfAllStores)
            query = query.Where(order => order.StoreId == store.Id);

        if (timeFrom > 0)
        {
            var from = DateTimeOffset.FromUnixTimeSeconds(timeFrom).UtcDateTime;
            query = query.Where(order => order.CreatedOnUtc >= from);
        }

        if (idFrom > 0)
            query = query.Where(order => order.Id >= idFrom);

        if (orderId > 0)
            query = query.Where(order => order.Id == orderId);

        // Orders linked as imported from BaseLinker are excluded, so they are not sent back.
        if (settings.ExcludeBaseLinkerOrders)
            query = query.Where(order => !_linkRepository.Table.Any(link => link.OrderId == order.Id && link.DirectionId == (int)OrderLinkDirection.Imported));

        if (onlyPaid)
        {
            // Cash-on-delivery methods count as paid only when TreatCodAsPaid is on, and both
            // sides are compared in lower case.
            var codNames = settings.TreatCodAsPaid
                ? SplitList(settings.CodPaymentMethodSystemNames).Select(name => name.ToLowerInvariant()).ToList()
                : new List<string>();
            query = query.Where(order => order.PaymentStatusId == (int)PaymentStatus.Paid
                || order.PaymentStatusId == (int)PaymentStatus.PartiallyRefunded
                || codNames.Contains(order.PaymentMethodSystemName.ToLower()));
        }

        // Each page holds OrdersPageSize orders in id order, e.g. page 3 with a size of 100
        // returns matches 201 to 300.
        var orders = await query.OrderBy(order => order.Id)
            .Skip((page - 1) * BaseLinkerDefaults.OrdersPageSize)
            .Take(BaseLinkerDefaults.OrdersPageSize)
            .ToListAsync();

        var serializer = JsonSerializer.Create(ConnectorJson.Settings);
        var response = new JObject();
        foreach (var order in orders)
            response[order.Id.ToString(CultureInfo.InvariantCulture)] = JObject.FromObject(await PrepareOrderAsync(order, store, settings), serializer);

        if (!request.NoSideEffects)
            await _recordService.RecordExportsAsync(orders);

        // An empty page is answered as an empty JSON array instead of an empty object.
        return new ConnectorResult
        {
            Response = response.Count == 0 ? new JArray() : response,
            Count = orders.Count,
            LogType = BaseLinkerLogType.OrderExport,
            Summary = $"Exported {orders.Count} orders, page {page}."
        };
    }
}
