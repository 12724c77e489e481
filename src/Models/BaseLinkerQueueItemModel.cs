using System;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.BaseLinker.Models;

/// <summary>
/// Represents a queued export item displayed on the order card model.
/// </summary>
public record BaseLinkerQueueItemModel : BaseNopEntityModel
{
    public string Action { get; set; }

    /// <summary>
    /// Numeric status; Status holds its display text, so set both together.
    /// </summary>
    public int StatusId { get; set; }

    public string Status { get; set; }

    public int Attempts { get; set; }

    public string LastError { get; set; }

    public DateTime? NextAttemptOn { get; set; }
}
