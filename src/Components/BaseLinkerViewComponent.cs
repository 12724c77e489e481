/*
 * Renders a BaseLinker order card inside the admin order-details page when the widget zone,
 * permissions and order all qualify. Each failed guard returns empty content, so the host page
 * renders with nothing in that zone. For a valid order, the model factory builds the card using
 * the viewer's order-edit and price-display rights, and a per-customer admin flag goes to the view
 * through ViewBag. Any exception while building or rendering is swallowed, and it is logged only
 * when debug info is enabled in the plugin settings.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.BaseLinker.Factories;
using MelveVo.Plugin.Misc.BaseLinker.Logger;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Misc.BaseLinker.Components;

/// <summary>
/// Represents a view component
/// </summary>
[ViewComponent(Name = "BaseLinker")]
public class BaseLinkerViewComponent : NopViewComponent
{
    #region Fields

    private readonly BaseLinkerModelFactory        modelFactory;
    private readonly ZENDATRALogger                zendatraLogger;
    private readonly IGenericAttributeService      genericAttributeService;
    private readonly IOrderService                 orderService;
    private readonly IPermissionService            permissionService;
    private readonly ISettingService               settingService;
    private readonly IWorkContext                  workContext;

    #endregion

    #region Ctor

    public BaseLinkerViewComponent(
        BaseLinkerModelFactory modelFactory,
        ZENDATRALogger zendatraLogger,
        IGenericAttributeService genericAttributeService,
        IOrderService orderService,
        IPermissionService permissionService,
        ISettingService settingService,
        IWorkContext workContext)
    {
        this.modelFactory            = modelFactory;
        this.zendatraLogger          = zendatraLogger;
        this.genericAttributeService = genericAttributeService;
        this.orderService            = orderService;
        this.permissionService       = permissionService;
        this.settingService          = settingService;
        this.workContext             = workContext;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Invokes the view component asynchronously
    /// </summary>
    /// <param name="widgetZone">Widget zone name</param>
    /// <param name="additionalData">Additional data</param>
    /// <returns>The view component result</returns>
    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
    {
        // Matches only the order-details block. additionalData must be an OrderModel whose Id is
        // not 0, so an order model with Id 0 renders nothing.
        if (!AdminWidgetZones.OrderDetailsBlock.Equals(widgetZone) || additionalData is not OrderModel { Id: not 0 } orderModel)
            return Content(string.Empty);

        if (!await permissionService.AuthorizeAsync(BaseLinkerDefaults.AccessPermissionName))
            return Content(string.Empty);

        // Vendor accounts get nothing, even when they hold the plugin permission.
        if (await workContext.GetCurrentVendorAsync() is not null)
            return Content(string.Empty);

        // The order is reloaded by id from the order service rather than taken from the view
        // model.
        var order = await orderService.GetOrderByIdAsync(orderModel.Id);
        if (order is null)
            return Content(string.Empty);

        try
        {
            // These rights do not block rendering; they are passed to the factory to shape the
            // card.
            var canEdit = await permissionService.AuthorizeAsync(StandardPermission.Orders.ORDERS_EDIT);
            var priceAccess = await permissionService.AuthorizeAsync(StandardPermission.Orders.ORDERS_DISPLAY_PRICES);
            var model = await modelFactory.PrepareOrderCardModelAsync(order, canEdit, priceAccess);

            // A null model from the factory means there is no card to show for this order.
            if (model is null)
                return Content(string.Empty);

            // Read from the current customer's generic attributes and handed to the view outside
            // the card model.
            ViewBag.zendatraIsAdmin = await genericAttributeService.GetAttributeAsync<bool>(await workContext.GetCurrentCustomerAsync(),
                                                                                       BaseLinkerDefaults.ZENDATRAIsAdminAttributeKey);

            return await ViewAsync(BaseLinkerDefaults.ORDER_CARD_VIEW_PATH, model);
        }
        catch (Exception exception)
        {
            // Settings are loaded only on this failure path. With showDebugInfo off, the exception
            // leaves no trace.
            if ((await settingService.LoadSettingAsync<BaseLinkerSettings>()).showDebugInfo)
                await zendatraLogger.LogMessageAsync($"Order {order.Id} failed to open. {exception.Message}");

            // The order page still loads, just without the card.
            return Content(string.Empty);
        }
    }

    #endregion
}
