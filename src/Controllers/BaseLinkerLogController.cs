/*
 * Admin controller for browsing and pruning the plugin's BaseLinker log entries. List renders the
 * page with filter dropdowns built by PrepareSearchModelAsync, after which the grid posts its
 * filters to LogList, which turns the user's local dates into UTC, treats zero IDs as no filter
 * and returns one page of rows as JSON. Order numbers and store names for that page are fetched in
 * bulk up front so each row is a dictionary lookup. View shows one entry with its Details, and
 * Delete, DeleteSelected and ClearAll remove one, several or all entries.
 */
using MelveVo.Plugin.Misc.BaseLinker.Domain;
using MelveVo.Plugin.Misc.BaseLinker.Models;
using MelveVo.Plugin.Misc.BaseLinker.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.BaseLinker.Controllers;

public class BaseLinkerLogController : BaseAdminController
{
    #region Fields

    private readonly IBaseLinkerLogService _logService;
    private readonly IDateTimeHelper _dateTimeHelper;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly IOrderService _orderService;
    private readonly IStoreService _storeService;
    private readonly TestDataPlugin _license;

    #endregion

    #region Ctor

    public BaseLinkerLogController(
        IBaseLinkerLogService logService,
        IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IOrderService orderService,
        IStoreService storeService,
        TestDataPlugin license)
    {
        _logService = logService;
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _orderService = orderService;
        _storeService = storeService;
        _license = license;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Builds a path rooted in the plugin's own folder, so Razor loads the view from there rather
    /// than by controller naming convention.
    /// </summary>
    private string GetViewPath(string viewName)
    {
        return $"~/Plugins/MelveVo.Plugin.Misc.BaseLinker/Areas/Admin/Views/{viewName}.cshtml";
    }

    /// <summary>
    /// Fills the dropdowns of the filter panel; every "All" entry uses the value "0", which LogList
    /// later maps to no filter.
    /// </summary>
    private async Task PrepareSearchModelAsync(BaseLinkerLogSearchModel searchModel)
    {
        string allStoresLabel = await _localizationService.GetResourceAsync("Admin.Common.Store.All");
        string allLabel = await _localizationService.GetResourceAsync("Admin.Common.All");

        searchModel.SetGridPageSize();

        searchModel.AvailableStores.Add(new SelectListItem
        {
            Text = allStoresLabel,
            Value = "0"
        });

        foreach (var store in await _storeService.GetAllStoresAsync())
        {
            searchModel.AvailableStores.Add(new SelectListItem
            {
                Text = store.Name,
                Value = store.Id.ToString()
            });
        }

        // With markCurrentAsSelected off, the Connector value only supplies the enum type, so the
        // list holds every BaseLinkerLogType member; the items are copied into plain
        // SelectListItem objects.
        searchModel.AvailableLogTypes = (await BaseLinkerLogType.Connector
            .ToSelectListAsync(markCurrentAsSelected: false, useLocalization: true))
            .Select(item => new SelectListItem(item.Text, item.Value))
            .ToList();
        // Inserted at index 0 so "All" comes before the enum members.
        searchModel.AvailableLogTypes.Insert(0, new SelectListItem
        {
            Text = allLabel,
            Value = "0"
        });

        searchModel.AvailableLogLevels = (await BaseLinkerLogLevel.Success
            .ToSelectListAsync(markCurrentAsSelected: false, useLocalization: true))
            .Select(item => new SelectListItem(item.Text, item.Value))
            .ToList();
        searchModel.AvailableLogLevels.Insert(0, new SelectListItem
        {
            Text = allLabel,
            Value = "0"
        });
    }

    /// <summary>
    /// Shows the message returned by the license object, if any: as a warning for Registered or
    /// Development status, otherwise as an error; an empty message shows nothing, and the page
    /// loads in every case.
    /// </summary>
    private async Task CheckLicenseAsync()
    {
        string msg = await _license.GetMessageAboutLicenceAsync();

        if (!string.IsNullOrEmpty(msg))
        {
            var status = await _license.GetLicenseStatusAsync();

            if (status == LicenseStatus.Registered || status == LicenseStatus.Development)
            {
                _notificationService.WarningNotification(msg, false);
                return;
            }

            _notificationService.ErrorNotification(msg, false);
            return;
        }
    }

    #endregion

    #region Methods

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> List(int? orderId = null)
    {
        await CheckLicenseAsync();

        // A missing, zero or negative orderId becomes null, so the grid opens unfiltered; a
        // positive one opens it limited to that order, e.g. List(57) shows only order 57's
        // entries.
        var searchModel = new BaseLinkerLogSearchModel
        {
            OrderId = orderId > 0 ? orderId : null
        };

        await PrepareSearchModelAsync(searchModel);

        return View(GetViewPath("BaseLinker/Logs/List"), searchModel);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> LogList(BaseLinkerLogSearchModel searchModel)
    {
        // Filter dates arrive in the current user's time zone and are stored in UTC, so both
        // bounds are converted before searching.
        var timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();

        DateTime? createdFromUtc = searchModel.CreatedFrom.HasValue
            ? _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedFrom.Value, timeZone)
            : null;

        // One day is added to the converted upper bound, pushing it to the end of the chosen day,
        // so entries made later on that day are not cut off at its midnight.
        DateTime? createdToUtc = searchModel.CreatedTo.HasValue
            ? _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedTo.Value, timeZone).AddDays(1)
            : null;

        var logItems = await _logService.SearchAsync(
            createdFromUtc: createdFromUtc,
            createdToUtc: createdToUtc,
            storeId: searchModel.StoreId > 0 ? searchModel.StoreId : null,
            logTypeId: searchModel.LogTypeId > 0 ? searchModel.LogTypeId : null,
            logLevelId: searchModel.LogLevelId > 0 ? searchModel.LogLevelId : null,
            orderId: searchModel.OrderId > 0 ? searchModel.OrderId : null,
            searchText: searchModel.SearchText,
            pageIndex: searchModel.Page - 1,
            pageSize: searchModel.PageSize);

        // One batched lookup for the distinct nonzero order IDs on this page, rather than one
        // query per row; entries with OrderId 0 are left out.
        var orders = (await _orderService.GetOrdersByIdsAsync(logItems
                .Where(item => item.OrderId > 0)
                .Select(item => item.OrderId)
                .Distinct()
                .ToArray()))
            .ToDictionary(order => order.Id);

        // Store ID to name map; GetValueOrDefault below yields null for StoreId 0 or a store no
        // longer listed.
        var stores = (await _storeService.GetAllStoresAsync())
            .ToDictionary(store => store.Id, store => store.Name);

        var model = await new BaseLinkerLogListModel().PrepareToGridAsync(searchModel, logItems, () =>
        {
            return logItems.SelectAwait(async logItem => new BaseLinkerLogModel
            {
                Id = logItem.Id,
                StoreName = stores.GetValueOrDefault(logItem.StoreId),
                LogTypeId = logItem.LogTypeId,
                LogType = await _localizationService.GetLocalizedEnumAsync(logItem.LogType),
                LogLevelId = logItem.LogLevelId,
                LogLevel = await _localizationService.GetLocalizedEnumAsync(logItem.LogLevel),
                OrderId = logItem.OrderId,
                CustomOrderNumber = orders.GetValueOrDefault(logItem.OrderId)?.CustomOrderNumber ?? (logItem.OrderId > 0 ? logItem.OrderId.ToString() : null),
                ActionName = logItem.ActionName,
                Message = logItem.Message,
                DurationMs = logItem.DurationMs,
                IpAddress = logItem.IpAddress,
                CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(logItem.CreatedOnUtc, DateTimeKind.Utc)
            });
        });

        return Json(model);
    }

    /// <summary>
    /// Detail page for a single entry; unlike the grid rows it also carries Details, and an unknown
    /// id sends the user back to the list.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> View(int id)
    {
        var logItem = await _logService.GetByIdAsync(id);

        if (logItem == null)
            return RedirectToAction(nameof(List));

        // Order and store are looked up only for positive IDs, so a zero ID never hits the
        // database and leaves the name or number null.
        var order = logItem.OrderId > 0
            ? await _orderService.GetOrderByIdAsync(logItem.OrderId)
            : null;

        var store = logItem.StoreId > 0
            ? await _storeService.GetStoreByIdAsync(logItem.StoreId)
            : null;

        var model = new BaseLinkerLogModel
        {
            Id = logItem.Id,
            StoreName = store?.Name,
            LogTypeId = logItem.LogTypeId,
            LogType = await _localizationService.GetLocalizedEnumAsync(logItem.LogType),
            LogLevelId = logItem.LogLevelId,
            LogLevel = await _localizationService.GetLocalizedEnumAsync(logItem.LogLevel),
            OrderId = logItem.OrderId,
            CustomOrderNumber = order?.CustomOrderNumber ?? (logItem.OrderId > 0 ? logItem.OrderId.ToString() : null),
            ActionName = logItem.ActionName,
            Message = logItem.Message,
            Details = logItem.Details,
            DurationMs = logItem.DurationMs,
            IpAddress = logItem.IpAddress,
            CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(logItem.CreatedOnUtc, DateTimeKind.Utc)
        };

        return View(GetViewPath("BaseLinker/Logs/View"), model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Delete(int id)
    {
        // An unknown id is ignored silently: nothing is deleted, no notification is shown, and the
        // redirect still happens.
        var logItem = await _logService.GetByIdAsync(id);

        if (logItem != null)
        {
            await _logService.DeleteAsync(logItem);

            _notificationService.SuccessNotification(
                await _localizationService.GetResourceAsync("Admin.Common.TaskSuccessfullyProcessed"));
        }

        return RedirectToAction(nameof(List));
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> DeleteSelected(ICollection<int> selectedIds)
    {
        // A null or empty selection returns 204 without calling the service.
        if (selectedIds == null || !selectedIds.Any())
            return NoContent();

        // The whole selection goes to the service in one call.
        await _logService.DeleteAsync(selectedIds.ToArray());

        return Json(new { Result = true });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> ClearAll()
    {
        // Removes every log entry with no filter applied; the JSON result only tells the calling
        // page that the request completed.
        await _logService.ClearAsync();

        _notificationService.SuccessNotification(
            await _localizationService.GetResourceAsync("BaseLinker.Logs.ClearedSuccessfully"));

        return Json(new { Result = true });
    }

    #endregion
}
