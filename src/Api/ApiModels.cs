using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.BaseLinker.Api;

/// <summary>
/// Method names of the BaseLinker API.
/// </summary>
public static class BaseLinkerApiMethods
{
    public const string GetOrderSources = "getOrderSources";
    public const string GetOrderStatusList = "getOrderStatusList";
    public const string GetOrders = "getOrders";
    public const string AddOrder = "addOrder";
    public const string SetOrderStatus = "setOrderStatus";
    public const string SetOrderPayment = "setOrderPayment";
    public const string CreatePackageManual = "createPackageManual";
}

/// <summary>
/// Fields every BaseLinker API response holds.
/// </summary>
public class ApiEnvelope
{
    [JsonProperty("status")] public string Status { get; set; }
    [JsonProperty("error_code")] public string ErrorCode { get; set; }
    [JsonProperty("error_message")] public string ErrorMessage { get; set; }
}

/// <summary>
/// Error of a BaseLinker API call.
/// </summary>
public class BaseLinkerApiException : Exception
{
    public const string RateLimitErrorCode = "ERROR_LIMIT";

    public BaseLinkerApiException(string message, string apiErrorCode, int httpStatusCode, bool isTransient, Exception innerException = null)
        : base(message, innerException)
    {
        ApiErrorCode = apiErrorCode;
        HttpStatusCode = httpStatusCode;
        IsTransient = isTransient;
    }

    public string ApiErrorCode { get; }
    public int HttpStatusCode { get; }
    public bool IsTransient { get; }
    public bool IsRateLimit => ApiErrorCode == RateLimitErrorCode || HttpStatusCode == 429;
    public DateTime? BlockedUntilUtc { get; set; }
}

public class EmptyRequest
{
}

public class GetOrderSourcesResponse : ApiEnvelope
{
    /// <summary>Source names by source id, grouped by source type.</summary>
    [JsonProperty("sources")] public Dictionary<string, Dictionary<string, string>> Sources { get; set; }
}

public class OrderStatusListResponse : ApiEnvelope
{
    [JsonProperty("statuses")] public List<ApiOrderStatus> Statuses { get; set; }
}

public class ApiOrderStatus
{
    [JsonProperty("id")] public int Id { get; set; }
    [JsonProperty("name")] public string Name { get; set; }
    [JsonProperty("name_for_customer")] public string NameForCustomer { get; set; }
    [JsonProperty("color")] public string Color { get; set; }
}

public class SetOrderStatusRequest
{
    [JsonProperty("order_id")] public long OrderId { get; set; }
    [JsonProperty("status_id")] public int StatusId { get; set; }
}

public class SetOrderPaymentRequest
{
    [JsonProperty("order_id")] public long OrderId { get; set; }
    [JsonProperty("payment_done")] public decimal PaymentDone { get; set; }
    [JsonProperty("payment_date")] public long PaymentDate { get; set; }
    [JsonProperty("payment_comment")] public string PaymentComment { get; set; }
    [JsonProperty("external_payment_id")] public string ExternalPaymentId { get; set; }
}

public class CreatePackageManualRequest
{
    [JsonProperty("order_id")] public long OrderId { get; set; }
    [JsonProperty("courier_code")] public string CourierCode { get; set; }
    [JsonProperty("package_number")] public string PackageNumber { get; set; }
    [JsonProperty("pickup_date")] public long PickupDate { get; set; }
}

public class CreatePackageManualResponse : ApiEnvelope
{
    [JsonProperty("package_id")] public long PackageId { get; set; }
    [JsonProperty("package_number")] public string PackageNumber { get; set; }
}
