namespace MelveVo.Plugin.Misc.BaseLinker.Domain;

/// <summary>
/// Direction of an order link.
/// </summary>
public enum OrderLinkDirection
{
    /// <summary>Order exported from the shop to BaseLinker.</summary>
    Exported = 1,

    /// <summary>Order imported from BaseLinker into the shop.</summary>
    Imported = 2
}
