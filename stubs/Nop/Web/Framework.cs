// Stand-in of nopCommerce's web framework (Nop.Web.Framework.*) and the admin types (Nop.Web.Areas.Admin.*) the plugin uses.
using System.ComponentModel;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Services.Security;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
    }
}
namespace Nop.Web.Framework.Models
{
    public record BaseNopModel { }
    public record BaseNopEntityModel : BaseNopModel { public int Id { get; set; } }
    /// <summary>Stand-in of the grid search model: DataTables paging fields.</summary>
    public abstract record BaseSearchModel : BaseNopModel
    {
        public int Page => Length > 0 ? Start / Length + 1 : 1;
        public int PageSize => Length;
        public int Draw { get; set; }
        public int Start { get; set; }
        public int Length { get; set; }
        public string AvailablePageSizes { get; set; }
        public void SetGridPageSize(int pageSize = 15, string availablePageSizes = "15, 50, 100")
        {
            Start = 0;
            Length = pageSize;
            AvailablePageSizes = availablePageSizes;
        }
    }
    public abstract record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
    {
        public IEnumerable<T> Data { get; set; }
        public int Draw { get; set; }
        public int RecordsFiltered { get; set; }
        public int RecordsTotal { get; set; }
    }
}
namespace Nop.Web.Framework.Models.Extensions
{
    using Nop.Web.Framework.Models;
    public static class PagedListModelExtensions
    {
        public static async Task<TListModel> PrepareToGridAsync<TListModel, TModel, TObject>(this TListModel listModel, BaseSearchModel searchModel, IPagedList<TObject> objectList, Func<IAsyncEnumerable<TModel>> dataFillFunction)
            where TListModel : BasePagedListModel<TModel> where TModel : BaseNopModel
        {
            listModel.Data = await dataFillFunction().ToListAsync();
            listModel.Draw = searchModel?.Draw ?? 0;
            listModel.RecordsTotal = objectList?.TotalCount ?? 0;
            listModel.RecordsFiltered = objectList?.TotalCount ?? 0;
            return listModel;
        }
    }
}
namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }
}
namespace Nop.Web.Framework.Mvc.ModelBinding
{
    public class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey) { ResourceKey = resourceKey; }
        public string ResourceKey { get; }
    }
    [AttributeUsage(AttributeTargets.Property)]
    public class NoTrimAttribute : Attribute { }
}
namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Stand-in: grants the action when the permission service authorizes the permission.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class CheckPermissionAttribute : Attribute, IAsyncActionFilter
    {
        public CheckPermissionAttribute(string permissionSystemName) { PermissionSystemName = permissionSystemName; }
        public string PermissionSystemName { get; }
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var permissionService = context.HttpContext.RequestServices.GetRequiredService<IPermissionService>();
            if (!await permissionService.AuthorizeAsync(PermissionSystemName))
            {
                context.Result = new ForbidResult();
                return;
            }
            await next();
        }
    }
}
namespace Nop.Web.Framework.Controllers
{
    /// <summary>Stand-in: the action is chosen only when the posted form holds one of the given keys.</summary>
    public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        private readonly string[] _submitButtonNames;
        public FormValueRequiredAttribute(params string[] submitButtonNames) { _submitButtonNames = submitButtonNames; }
        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            return request.HasFormContentType && _submitButtonNames.Any(name => request.Form.Keys.Any(key => key.Equals(name, StringComparison.InvariantCultureIgnoreCase)));
        }
    }
    public abstract class BaseController : Controller
    {
        /// <summary>
        /// Redirects with only the area route value; nopCommerce's BaseController instead passes a
        /// pageUrl value taken from the current request's raw URL.
        /// </summary>
        protected virtual IActionResult AccessDeniedView() => RedirectToAction("AccessDenied", "Security", new { area = AreaNames.ADMIN });
    }
}
namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent
    {
        protected Task<IViewComponentResult> ViewAsync<TModel>(string viewName, TModel model) => Task.FromResult<IViewComponentResult>(View(viewName, model));
    }
}
namespace Nop.Web.Framework.Infrastructure
{
    public static class AdminWidgetZones
    {
        public static string OrderDetailsBlock => "admin_order_details_block";
    }
}
namespace Nop.Web.Areas.Admin.Controllers
{
    [Area(Framework.AreaNames.ADMIN)]
    public abstract class BaseAdminController : Framework.Controllers.BaseController { }
}
namespace Nop.Web.Areas.Admin.Models.Orders
{
    public record OrderModel : Framework.Models.BaseNopEntityModel { }
}
namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel { Pass, Recommendation, CopyrightRemovalKey, Warning, Fail }
    public record SystemWarningModel : Framework.Models.BaseNopModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }
}
namespace Nop.Services
{
    using Nop.Core.Infrastructure;
    using Nop.Services.Localization;
    public static class EnumExtensions
    {
        /// <summary>Stand-in: the enum's values as a select list, names localized by the locale resources.</summary>
        public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true, int[] valuesToExclude = null, bool useLocalization = true) where TEnum : struct
        {
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            var values = new List<object>();
            foreach (var value in Enum.GetValues(typeof(TEnum)).Cast<TEnum>().Where(value => valuesToExclude?.Contains(Convert.ToInt32(value)) != true))
                values.Add(new { ID = Convert.ToInt32(value), Name = useLocalization ? await localizationService.GetLocalizedEnumAsync(value) : value.ToString() });
            return new SelectList(values, "ID", "Name", markCurrentAsSelected ? Convert.ToInt32(enumObj) : null);
        }
    }
}
namespace System.Linq
{
    public static class AsyncIEnumerableExtensions
    {
        public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, ValueTask<TResult>> predicate)
        {
            foreach (var item in source)
                yield return await predicate(item);
        }
    }
}
