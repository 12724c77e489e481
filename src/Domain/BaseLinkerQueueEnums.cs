namespace MelveVo.Plugin.Misc.BaseLinker.Domain;

/// <summary>
/// Type of the outgoing action.
/// </summary>
public enum QueueAction
{
    /// <summary>Order status update.</summary>
    StatusPush = 1,

    /// <summary>Order payment confirmation.</summary>
    PaymentPush = 2,

    /// <summary>Order package (tracking number) update.</summary>
    PackagePush = 3
}

/// <summary>
/// State of an outgoing action.
/// </summary>
public enum QueueStatus
{
    /// <summary>Waiting for processing.</summary>
    Pending = 0,

    /// <summary>Processed successfully.</summary>
    Done = 1,

    /// <summary>Processing failed permanently.</summary>
    Failed = 2,

    /// <summary>Skipped, nothing to send.</summary>
    Skipped = 3
}
