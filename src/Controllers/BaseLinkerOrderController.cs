/*
 * Admin endpoints for inspecting and sending a single store order to an external order connector.
 * PreviewJson loads the order, builds the connector payload with that store's settings and returns
 * it as indented JSON. If the build fails, it returns a JSON error object instead of an error
 * page. PushNow hands the order to the API service and reports the outcome both as a JSON body and
 * as an admin notification. Both actions refuse vendor accounts and treat a missing or deleted
 * order as unavailable.
 */
using System.Globalization;
using MelveVo.Plugin.Misc.BaseLinker.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.BaseLinker.Controllers;

public class BaseLinkerOrderController(
    IBaseLinkerApiService apiService,
    IBaseLinkerOrderExportService orderExportService,
    INotificationService notificationService,
    IOrderService orderService,
    ISettingService settingService,
    IStoreService storeService,
    IWorkContext workContext) : BaseAdminController
{
    private readonly IBaseLinkerApiService _apiService = apiService;
    private readonly IBaseLinkerOrderExportService _orderExportService = orderExportService;
    private readonly INotificationService _notificationService = notificationService;
    private readonly IOrderService _orderService = orderService;
    private readonly ISettingService _settingService = settingService;
    private readonly IStoreService _storeService = storeService;
    private readonly IWorkContext _workContext = workContext;

    [CheckPermission(StandardPermission.Orders.ORDERS_VIEW)]
    public async Task<IActionResult> PreviewJson(int orderId)
    {
        // Vendor users are rejected even when they hold the order permission, so only store-level
        // staff see payloads.
        if (await _workContext.GetCurrentVendorAsync() != null)
            return AccessDeniedView();

        var order = await _orderService.GetOrderByIdAsync(orderId);
        if (order == null || order.Deleted)
            return RedirectToAction("List", "Order");

        // Settings and store are loaded for the order's own store, so in a multi-store setup the
        // preview uses that store's configuration.
        var settings = await _settingService.LoadSettingAsync<BaseLinkerSettings>(order.StoreId);
        var store = await _storeService.GetStoreByIdAsync(order.StoreId);

        string outputJson;
        try
        {
            var connectorOrder = await _orderExportService.PrepareOrderAsync(order, store, settings);
            var jObject = new JObject();
            // Invariant culture keeps the key as plain digits; for example, order 1234 produces
            // {"1234": {...}}, with the payload nested under its order id.
            var orderIdKey = order.Id.ToString(CultureInfo.InvariantCulture);
            // The connector's own JSON settings are used instead of the serializer defaults, so
            // naming and formatting follow those settings.
            jObject[orderIdKey] = JObject.FromObject(connectorOrder, JsonSerializer.Create(Api.ConnectorJson.Settings));
            outputJson = jObject.ToString(Formatting.Indented);
        }
        catch (Exception exc)
        {
            // The flag field lets a caller tell a failed build from a real payload, and only the
            // exception message is exposed.
            outputJson = new JObject { ["__preview_error__"] = true, ["message"] = exc.Message }
                .ToString(Formatting.Indented);
        }

        return Content(outputJson, MimeTypes.ApplicationJson);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> PushNow(int orderId)
    {
        if (await _workContext.GetCurrentVendorAsync() != null)
            return Json(new { success = false });

        var order = await _orderService.GetOrderByIdAsync(orderId);
        if (order == null || order.Deleted)
            return Json(new { success = false });

        try
        {
            // The service reports failure through its returned flag and message, so a false result
            // arrives here without an exception.
            var (success, message) = await _apiService.PushNowAsync(order);
            if (success)
                _notificationService.SuccessNotification(message);
            else
                _notificationService.ErrorNotification(message);

            return Json(new { success, message });
        }
        catch (Exception exc)
        {
            // Unexpected exceptions are caught so the caller still gets a JSON reply with success
            // false, along with the same message as the notification.
            _notificationService.ErrorNotification(exc.Message);
            return Json(new { success = false, message = exc.Message });
        }
    }
}
