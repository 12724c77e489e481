/*
 * Holds the filter criteria for searching plugin log entries, plus the option lists that the
 * store, type and level drop-downs are built from. The constructor sets all three lists to empty
 * collections, so a freshly built model never holds null lists before they are filled.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.BaseLinker.Models;

public record BaseLinkerLogSearchModel : BaseSearchModel
{
    public BaseLinkerLogSearchModel()
    {
        AvailableStores = [];
        AvailableLogTypes = [];
        AvailableLogLevels = [];
    }

    /// <summary>
    /// Nullable with the DateNullable editor hint, so either end of the date range can be left
    /// blank.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Fields.CreatedFrom")]
    [UIHint("DateNullable")]
    public DateTime? CreatedFrom { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Fields.CreatedTo")]
    [UIHint("DateNullable")]
    public DateTime? CreatedTo { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Fields.Store")]
    public int StoreId { get; set; }
    public IList<SelectListItem> AvailableStores { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Fields.LogType")]
    public int LogTypeId { get; set; }
    public IList<SelectListItem> AvailableLogTypes { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Fields.LogLevel")]
    public int LogLevelId { get; set; }
    public IList<SelectListItem> AvailableLogLevels { get; set; }
    /// <summary>
    /// Nullable here, unlike the int OrderId on the log model, so this filter can stay unset.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Fields.OrderId")]
    [UIHint("Int32Nullable")]
    public int? OrderId { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Fields.SearchText")]
    public string SearchText { get; set; }
}
