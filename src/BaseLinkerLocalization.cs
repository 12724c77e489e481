namespace MelveVo.Plugin.Misc.BaseLinker;

/// <summary>
/// Locale resource keys of the messages shown by the API queue.
/// </summary>
public static class BaseLinkerLocalization
{
    public const string APIIsDisabled = "Plugins.MelveVo.Plugin.Misc.BaseLinker.API.IsDisabled";
    public const string OrderAlreadyQueued = "Plugins.MelveVo.Plugin.Misc.BaseLinker.API.OrderAlreadyQueued";
    public const string APIPosting = "Plugins.MelveVo.Plugin.Misc.BaseLinker.API.Posting";
    public const string QueueRunBusy = "Plugins.MelveVo.Plugin.Misc.BaseLinker.API.QueueRunBusy";
    public const string APIPostSuccess = "Plugins.MelveVo.Plugin.Misc.BaseLinker.API.PostSuccess";
}
