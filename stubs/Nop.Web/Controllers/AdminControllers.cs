// Stand-in of the nopCommerce admin pages the plugin relies on: the order page with its widget zone and order
// actions, the store-scope selection, the system warnings, the plugin list, and a start page.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Events;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Events;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Shipping;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Models.Orders;

namespace Nop.Web.Controllers;

public class HomeController(IRepository<Order> orderRepository) : Controller
{
    public IActionResult Index() => View(orderRepository.Table.OrderByDescending(order => order.Id).Take(100).ToList());
}

public class OrderController(IOrderService orderService, IOrderProcessingService orderProcessingService, IShipmentService shipmentService) : BaseAdminController
{
    private OrderProcessingService Processing => (OrderProcessingService)orderProcessingService;

    public async Task<IActionResult> Edit(int id)
    {
        var order = await orderService.GetOrderByIdAsync(id);
        if (order == null)
            return NotFound();
        ViewBag.Order = order;
        ViewBag.Items = await orderService.GetOrderItemsAsync(id);
        ViewBag.Shipments = await shipmentService.GetShipmentsByOrderIdAsync(id);
        return View(new OrderModel { Id = id });
    }

    private async Task<IActionResult> OnOrderAsync(int id, Func<Order, Task> action)
    {
        var order = await orderService.GetOrderByIdAsync(id);
        if (order == null)
            return NotFound();
        await action(order);
        return RedirectToAction(nameof(Edit), new { id });
    }

    [HttpPost]
    public Task<IActionResult> ChangeStatus(int id, OrderStatus orderStatus) => OnOrderAsync(id, order => Processing.SetOrderStatusAsync(order, orderStatus, false));

    [HttpPost]
    public Task<IActionResult> MarkAsPaid(int id) => OnOrderAsync(id, order => orderProcessingService.MarkOrderAsPaidAsync(order));

    [HttpPost]
    public Task<IActionResult> AddShipment(int id, string trackingNumber) => OnOrderAsync(id, order => Processing.AddShipmentAsync(order, trackingNumber));

    [HttpPost]
    public Task<IActionResult> Ship(int id, int shipmentId) =>
        OnOrderAsync(id, async _ => await orderProcessingService.ShipAsync(await shipmentService.GetShipmentByIdAsync(shipmentId), false));

    [HttpPost]
    public Task<IActionResult> Deliver(int id, int shipmentId) =>
        OnOrderAsync(id, async _ => await orderProcessingService.DeliverAsync(await shipmentService.GetShipmentByIdAsync(shipmentId), false));
}

public class SettingController(IGenericAttributeService genericAttributeService, IWorkContext workContext) : BaseAdminController
{
    public async Task<IActionResult> ChangeStoreScopeConfiguration(int storeid, string returnUrl = "")
    {
        await genericAttributeService.SaveAttributeAsync(await workContext.GetCurrentCustomerAsync(), WebStoreContext.StoreScopeAttribute, storeid);
        return Redirect(Url.IsLocalUrl(returnUrl) ? returnUrl : "/");
    }
}

public class CommonController(IEventPublisher eventPublisher) : BaseAdminController
{
    /// <summary>The system warnings: those that the SystemWarningCreatedEvent's consumers add.</summary>
    public async Task<IActionResult> Warnings()
    {
        var created = new SystemWarningCreatedEvent();
        await eventPublisher.PublishAsync(created);
        return View(created.SystemWarnings);
    }
}

public class PluginController(PluginDescriptor descriptor) : BaseAdminController
{
    public IActionResult List() => View(descriptor);

    [HttpPost]
    public async Task<IActionResult> Install()
    {
        if (!descriptor.Installed)
            await NopHost.InstallPluginAsync(HttpContext.RequestServices);
        return RedirectToAction(nameof(List));
    }

    [HttpPost]
    public async Task<IActionResult> Uninstall()
    {
        if (descriptor.Installed)
            await NopHost.UninstallPluginAsync(HttpContext.RequestServices);
        return RedirectToAction(nameof(List));
    }
}
