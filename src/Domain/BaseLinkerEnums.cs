namespace MelveVo.Plugin.Misc.BaseLinker.Domain;

/// <summary>
/// Invoice requirements.
/// </summary>
public enum WantInvoiceMode
{
    /// <summary>Invoice is never requested.</summary>
    Never = 0,

    /// <summary>Invoice is requested for orders with company or VAT number data.</summary>
    CompanyOrVatNumber = 1,

    /// <summary>Invoice is always requested.</summary>
    Always = 2
}

/// <summary>
/// Kind of a method.
/// </summary>
public enum MethodKind
{
    /// <summary>Shipping method.</summary>
    Delivery = 1,

    /// <summary>Payment method.</summary>
    Payment = 2
}

/// <summary>
/// Where order price adjustments are exported to.
/// </summary>
public enum OrderAdjustmentMode
{
    /// <summary>Adjustments are distributed over the order items.</summary>
    DistributeOverItems = 0,

    /// <summary>Adjustments are exported as a separate order line.</summary>
    SeparateLine = 1
}

/// <summary>
/// Verbosity of the API call log.
/// </summary>
public enum IntegrationLogMode
{
    /// <summary>Log everything.</summary>
    All = 0,

    /// <summary>Log warnings and errors only.</summary>
    WarningsAndErrors = 10,

    /// <summary>Log errors only.</summary>
    ErrorsOnly = 20
}
