/*
 * One unit of queued work for an order or shipment: the action and its payload, a status, and
 * retry bookkeeping through Attempts, LastError and NextAttemptOnUtc.
 */
using System;
using Nop.Core;

namespace MelveVo.Plugin.Misc.BaseLinker.Domain;

public class BaseLinkerQueueItem : BaseEntity
{
    public int StoreId { get; set; }
    public int OrderId { get; set; }
    public int ShipmentId { get; set; }
    public int ActionId { get; set; }
    public string Payload { get; set; }
    public int StatusId { get; set; }
    public int Attempts { get; set; }
    public string LastError { get; set; }
    /// <summary>
    /// Not nullable, so every item carries a due time; the migration indexes it together with
    /// StatusId.
    /// </summary>
    public DateTime NextAttemptOnUtc { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? ProcessedOnUtc { get; set; }

    public QueueAction Action { get => (QueueAction)ActionId; set => ActionId = (int)value; }
    public QueueStatus Status { get => (QueueStatus)StatusId; set => StatusId = (int)value; }
}
