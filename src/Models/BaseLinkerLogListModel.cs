/*
 * Paged result type that carries BaseLinkerLogModel rows for a log list.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.BaseLinker.Models;

public record BaseLinkerLogListModel : BasePagedListModel<BaseLinkerLogModel>;
