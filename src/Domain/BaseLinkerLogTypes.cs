namespace MelveVo.Plugin.Misc.BaseLinker.Domain;

/// <summary>
/// Area of the integration a log entry belongs to.
/// </summary>
public enum BaseLinkerLogType
{
    /// <summary>Connector requests.</summary>
    Connector = 1,

    /// <summary>Orders exported to BaseLinker.</summary>
    OrderExport = 2,

    /// <summary>Status updates received from BaseLinker.</summary>
    OrderUpdate = 3,

    /// <summary>Orders added from BaseLinker.</summary>
    OrderAdd = 4,

    /// <summary>Catalog synchronization.</summary>
    Catalog = 5,

    /// <summary>Stock updates.</summary>
    StockUpdate = 6,

    /// <summary>Price updates.</summary>
    PriceUpdate = 7,

    /// <summary>Push API calls.</summary>
    ApiPush = 8,

    /// <summary>Pull API calls.</summary>
    ApiCall = 9,

    /// <summary>Brute-force protection.</summary>
    Security = 10,

    /// <summary>Self-test.</summary>
    SelfTest = 11
}

/// <summary>
/// Severity of a log entry.
/// </summary>
public enum BaseLinkerLogLevel
{
    /// <summary>Success.</summary>
    Success = 1,

    /// <summary>Warning.</summary>
    Warning = 2,

    /// <summary>Error.</summary>
    Error = 3
}
