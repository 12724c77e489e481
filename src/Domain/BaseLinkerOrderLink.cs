/*
 * Ties an order to a BaseLinker order and records sync data on it: export times and count, the
 * latest update type and value, shipping and marketplace details, and the last pushed status and
 * payment times.
 */
using System;
using Nop.Core;

namespace MelveVo.Plugin.Misc.BaseLinker.Domain;

public class BaseLinkerOrderLink : BaseEntity
{
    public int OrderId { get; set; }
    public int StoreId { get; set; }
    public int DirectionId { get; set; }
    public long BaseLinkerOrderId { get; set; }
    /// <summary>
    /// These are nullable, so a link can exist before any export, update or push time is set, while
    /// CreatedOnUtc is not nullable.
    /// </summary>
    public DateTime? FirstExportedOnUtc { get; set; }
    public DateTime? LastExportedOnUtc { get; set; }
    public int ExportCount { get; set; }
    public DateTime? LastUpdateOnUtc { get; set; }
    public string LastUpdateType { get; set; }
    public string LastUpdateValue { get; set; }
    public string TrackingNumbers { get; set; }
    public string CourierName { get; set; }
    public string TrackingUrl { get; set; }
    public string MarketplaceName { get; set; }
    public string MarketplaceAccount { get; set; }
    public string MarketplaceTransactionId { get; set; }
    public string ClientLogin { get; set; }
    public int LastPushedStatusId { get; set; }
    public DateTime? LastPushedOnUtc { get; set; }
    public DateTime? PaymentPushedOnUtc { get; set; }
    public DateTime CreatedOnUtc { get; set; }

    public OrderLinkDirection Direction { get => (OrderLinkDirection)DirectionId; set => DirectionId = (int)value; }
}
