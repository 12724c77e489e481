using Nop.Core.Caching;

namespace MelveVo.Plugin.Misc.BaseLinker.Infrastructure.Cache;

/// <summary>
/// Cache keys of the BaseLinker API lists and the method lookups.
/// </summary>
public static class BaseLinkerCacheKeys
{
    public const string Prefix = BaseLinkerCachePrefixes.BaseLinkerPrefix;

    /// <summary>{0}: API token hash</summary>
    public static CacheKey OrderSourcesCacheKey => new(Prefix + "ordersources.{0}", Prefix);

    /// <summary>{0}: API token hash</summary>
    public static CacheKey OrderStatusesCacheKey => new(Prefix + "orderstatuses.{0}", Prefix);

    /// <summary>{0}: method kind</summary>
    public static CacheKey MethodsCacheKey => new(Prefix + "methods.{0}", Prefix);
}

public static class BaseLinkerCachePrefixes
{
    public const string BaseLinkerPrefix = "MelveVo.BaseLinker.";
}
