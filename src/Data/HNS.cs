namespace MelveVo.Plugin.Misc.BaseLinker.Data.HNS;

/// <summary>
/// Table names of the plugin entities.
/// </summary>
public static class BaseLinker
{
    public const string BaseLinkerOrderLinkTable = "ZENDATRA_BL_Order";
    public const string BaseLinkerQueueItemTable = "ZENDATRA_BL_Queue";
    public const string BaseLinkerLogTable = "ZENDATRA_BL_Log";
    public const string BaseLinkerMethodTable = "ZENDATRA_BL_Method";
}
