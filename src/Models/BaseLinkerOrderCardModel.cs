/*
 * Holds the data for one order's BaseLinker card. This covers whether the order is linked or
 * imported, its export history, the latest update, courier and tracking details, queued export
 * items, plugin state flags, edit and log permissions, and a log count. The model only carries
 * values and computes none of them.
 */
using System;
using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.BaseLinker.Models;

/// <summary>
/// Represents the BaseLinker card model for an order.
/// </summary>
public record BaseLinkerOrderCardModel : BaseNopModel
{
    #region Ctor

    public BaseLinkerOrderCardModel()
    {
        // Both lists start empty rather than null, so a freshly built model can be enumerated
        // without null checks, though the setters can still replace them.
        TrackingNumbers = [];
        QueueItems = [];
    }

    #endregion

    #region Properties

    public int OrderId { get; set; }

    public bool HasLink { get; set; }

    public bool IsImported { get; set; }

    public long BaseLinkerOrderId { get; set; }

    public string MarketplaceName { get; set; }

    public string MarketplaceAccount { get; set; }

    public string ClientLogin { get; set; }

    public DateTime? FirstExportedOn { get; set; }

    public DateTime? LastExportedOn { get; set; }

    public int ExportCount { get; set; }

    public string LastUpdateType { get; set; }

    public string LastUpdateValue { get; set; }

    public DateTime? LastUpdateOn { get; set; }

    public string CourierName { get; set; }

    public IList<string> TrackingNumbers { get; set; }

    public string TrackingUrl { get; set; }

    public IList<BaseLinkerQueueItemModel> QueueItems { get; set; }

    public bool IsEnabled { get; set; }

    public bool IsTestMode { get; set; }

    public bool IsApiActive { get; set; }

    public bool CanEdit { get; set; }

    public bool CanViewLog { get; set; }

    public int LogCount { get; set; }

    #endregion
}
