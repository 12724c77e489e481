/*
 * Describes one plugin log entry for display, with each labelled field tied to a localized
 * resource key and the entity Id inherited from BaseNopEntityModel.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.BaseLinker.Models;

public record BaseLinkerLogModel : BaseNopEntityModel
{
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Fields.Store")]
    public string StoreName { get; set; }
    /// <summary>
    /// Numeric type id kept beside the LogType text; unlike the text, it carries no display-name
    /// attribute.
    /// </summary>
    public int LogTypeId { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Fields.LogType")]
    public string LogType { get; set; }
    /// <summary>
    /// Numeric level id paired with the LogLevel text in the same way as the type pair above.
    /// </summary>
    public int LogLevelId { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Fields.LogLevel")]
    public string LogLevel { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Fields.Order")]
    public int OrderId { get; set; }
    /// <summary>
    /// Order number text carried next to OrderId without a label key of its own.
    /// </summary>
    public string CustomOrderNumber { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Fields.ActionName")]
    public string ActionName { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Fields.Message")]
    public string Message { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Fields.Details")]
    public string Details { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Fields.DurationMs")]
    public int DurationMs { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Fields.IpAddress")]
    public string IpAddress { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Fields.CreatedOn")]
    public DateTime CreatedOn { get; set; }
}
