/*
 * Defines the request and response shapes exchanged with the BaseLinker API, along with the API
 * method name constants and the exception raised when a call fails. Newtonsoft attributes map each
 * one to the API's snake_case JSON field names. Every response type derives from ApiEnvelope, so
 * the status and error fields can be checked the same way whatever the method. Requests carry only
 * the parameters their method takes and share no base type. BaseLinkerApiException carries the API
 * error code and the HTTP status together, so a rate limit or a transient failure can be told
 * apart from a permanent one.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.BaseLinker.Api;

/// <summary>
/// Method names of the BaseLinker API.
/// </summary>
public static class BaseLinkerApiMethods
{
    /// <summary>
    /// The values are the API's own method names, kept exactly as the API spells them. The C#
    /// constant name is only a handle, and editing a string changes which method is named.
    /// </summary>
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
    /// <summary>
    /// Every response type inherits these three fields, so one check of them covers any method.
    /// Newtonsoft leaves a field at null when the JSON does not contain it, so ErrorCode and
    /// ErrorMessage are null on a response that has no error.
    /// </summary>
    [JsonProperty("status")] public string Status { get; set; }
    [JsonProperty("error_code")] public string ErrorCode { get; set; }
    [JsonProperty("error_message")] public string ErrorMessage { get; set; }
}

/// <summary>
/// Error of a BaseLinker API call.
/// </summary>
public class BaseLinkerApiException : Exception
{
    /// <summary>
    /// IsRateLimit compares ApiErrorCode to this value with string ==, which is ordinal and
    /// case-sensitive, so a code in a different case would not count as a rate limit.
    /// </summary>
    public const string RateLimitErrorCode = "ERROR_LIMIT";

    /// <summary>
    /// isTransient is stored as given and is not derived from the error code or the HTTP status. A
    /// rate-limited error is therefore only transient if the thrower says so. innerException
    /// defaults to null for errors that did not come from another exception.
    /// </summary>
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
    /// <summary>
    /// True when either signal is present. With code "ERROR_LIMIT" and HTTP 200 the result is true.
    /// With a null code and HTTP 429 it is true. With a null code and HTTP 500 it is false.
    /// </summary>
    public bool IsRateLimit => ApiErrorCode == RateLimitErrorCode || HttpStatusCode == 429;
    /// <summary>
    /// The only settable property, so it can be filled in after the exception is constructed. Null
    /// means no end time for the block is known.
    /// </summary>
    public DateTime? BlockedUntilUtc { get; set; }
}

/// <summary>
/// Has no properties, so Newtonsoft serializes an instance as an empty JSON object, which serves as
/// the body of a call that needs no parameters.
/// </summary>
public class EmptyRequest
{
}

/// <summary>
/// Both levels of the nested dictionary are keyed by strings, even where the source ids are
/// numeric. A lookup by an int id must therefore convert it to text first.
/// </summary>
public class GetOrderSourcesResponse : ApiEnvelope
{
    /// <summary>Source names by source id, grouped by source type.</summary>
    [JsonProperty("sources")] public Dictionary<string, Dictionary<string, string>> Sources { get; set; }
}

public class OrderStatusListResponse : ApiEnvelope
{
    /// <summary>
    /// Null when the JSON has no statuses field, since nothing creates the list by default.
    /// </summary>
    [JsonProperty("statuses")] public List<ApiOrderStatus> Statuses { get; set; }
}

public class ApiOrderStatus
{
    /// <summary>
    /// An int, the same type as SetOrderStatusRequest.StatusId and AddOrderRequest.OrderStatusId.
    /// An id read from this list can therefore be sent back without conversion.
    /// </summary>
    [JsonProperty("id")] public int Id { get; set; }
    [JsonProperty("name")] public string Name { get; set; }
    [JsonProperty("name_for_customer")] public string NameForCustomer { get; set; }
    [JsonProperty("color")] public string Color { get; set; }
}

public class SetOrderStatusRequest
{
    /// <summary>
    /// BaseLinker order ids are held as long throughout these models, matching ApiOrder.OrderId and
    /// AddOrderResponse.OrderId.
    /// </summary>
    [JsonProperty("order_id")] public long OrderId { get; set; }
    [JsonProperty("status_id")] public int StatusId { get; set; }
}

public class SetOrderPaymentRequest
{
    [JsonProperty("order_id")] public long OrderId { get; set; }
    /// <summary>
    /// A decimal keeps the amount exact in base ten, so no binary rounding creeps in between the
    /// order total and the amount sent.
    /// </summary>
    [JsonProperty("payment_done")] public decimal PaymentDone { get; set; }
    /// <summary>
    /// A numeric timestamp rather than a DateTime, so a caller must convert the date before
    /// assigning it. Left unset, it is sent as 0.
    /// </summary>
    [JsonProperty("payment_date")] public long PaymentDate { get; set; }
    [JsonProperty("payment_comment")] public string PaymentComment { get; set; }
    [JsonProperty("external_payment_id")] public string ExternalPaymentId { get; set; }
}

public class CreatePackageManualRequest
{
    [JsonProperty("order_id")] public long OrderId { get; set; }
    [JsonProperty("courier_code")] public string CourierCode { get; set; }
    [JsonProperty("package_number")] public string PackageNumber { get; set; }
    /// <summary>
    /// Uses the same long timestamp form as PaymentDate. It is 0 when not set, since a long cannot
    /// be null.
    /// </summary>
    [JsonProperty("pickup_date")] public long PickupDate { get; set; }
}

public class CreatePackageManualResponse : ApiEnvelope
{
    /// <summary>
    /// Filled from the response, independently of the package number given in the request.
    /// </summary>
    [JsonProperty("package_id")] public long PackageId { get; set; }
    [JsonProperty("package_number")] public string PackageNumber { get; set; }
}

/// <summary>
/// getOrders filters. The shop order id (filter_shop_order_id here, shop_order_id in addOrder) is not in the stored docs.
/// </summary>
public class GetOrdersRequest
{
    /// <summary>
    /// Every field here except FilterOrderSource is a value type and cannot be null, so an unset
    /// filter holds false or 0 rather than being absent.
    /// </summary>
    [JsonProperty("get_unconfirmed_orders")] public bool GetUnconfirmedOrders { get; set; }
    [JsonProperty("filter_order_source")] public string FilterOrderSource { get; set; }
    [JsonProperty("filter_order_source_id")] public int FilterOrderSourceId { get; set; }
    /// <summary>
    /// The same int type as AddOrderRequest.ShopOrderId, so an id sent with addOrder can be
    /// filtered on without conversion.
    /// </summary>
    [JsonProperty("filter_shop_order_id")] public int FilterShopOrderId { get; set; }
}

public class GetOrdersResponse : ApiEnvelope
{
    /// <summary>
    /// Null when the response has no orders field. ApiOrder maps only order_id, so that is all that
    /// is kept of each order.
    /// </summary>
    [JsonProperty("orders")] public List<ApiOrder> Orders { get; set; }
}

public class ApiOrder
{
    [JsonProperty("order_id")] public long OrderId { get; set; }
}

/// <summary>
/// The value-typed fields (ids, dates, flags, prices) are always present and default to 0 or false.
/// The strings and Products stay null unless a caller sets them.
/// </summary>
public class AddOrderRequest
{
    [JsonProperty("order_status_id")] public int OrderStatusId { get; set; }
    /// <summary>
    /// custom_source_id and shop_order_id are ints, the same types GetOrdersRequest uses for its
    /// source id and shop order id filters.
    /// </summary>
    [JsonProperty("custom_source_id")] public int CustomSourceId { get; set; }
    [JsonProperty("shop_order_id")] public int ShopOrderId { get; set; }
    /// <summary>
    /// Uses the same long timestamp form as the other date fields in these models, and is 0 when
    /// unset.
    /// </summary>
    [JsonProperty("date_add")] public long DateAdd { get; set; }
    [JsonProperty("currency")] public string Currency { get; set; }
    [JsonProperty("payment_method")] public string PaymentMethod { get; set; }
    /// <summary>
    /// Bools here, while ConnectorOrder holds payment_method_cod and paid as ints. Values moving
    /// between the two models need converting.
    /// </summary>
    [JsonProperty("payment_method_cod")] public bool PaymentMethodCod { get; set; }
    [JsonProperty("paid")] public bool Paid { get; set; }
    [JsonProperty("user_comments")] public string UserComments { get; set; }
    [JsonProperty("admin_comments")] public string AdminComments { get; set; }
    [JsonProperty("email")] public string Email { get; set; }
    [JsonProperty("phone")] public string Phone { get; set; }
    [JsonProperty("delivery_method")] public string DeliveryMethod { get; set; }
    /// <summary>
    /// A decimal like the product prices, so the delivery price is sent as an exact number.
    /// </summary>
    [JsonProperty("delivery_price")] public decimal DeliveryPrice { get; set; }
    [JsonProperty("delivery_fullname")] public string DeliveryFullName { get; set; }
    [JsonProperty("delivery_company")] public string DeliveryCompany { get; set; }
    [JsonProperty("delivery_address")] public string DeliveryAddress { get; set; }
    [JsonProperty("delivery_postcode")] public string DeliveryPostcode { get; set; }
    [JsonProperty("delivery_city")] public string DeliveryCity { get; set; }
    [JsonProperty("delivery_state")] public string DeliveryState { get; set; }
    [JsonProperty("delivery_country_code")] public string DeliveryCountryCode { get; set; }
    [JsonProperty("delivery_point_id")] public string DeliveryPointId { get; set; }
    [JsonProperty("delivery_point_name")] public string DeliveryPointName { get; set; }
    [JsonProperty("delivery_point_address")] public string DeliveryPointAddress { get; set; }
    [JsonProperty("delivery_point_postcode")] public string DeliveryPointPostcode { get; set; }
    [JsonProperty("delivery_point_city")] public string DeliveryPointCity { get; set; }
    [JsonProperty("invoice_fullname")] public string InvoiceFullName { get; set; }
    [JsonProperty("invoice_company")] public string InvoiceCompany { get; set; }
    [JsonProperty("invoice_nip")] public string InvoiceNip { get; set; }
    [JsonProperty("invoice_address")] public string InvoiceAddress { get; set; }
    [JsonProperty("invoice_postcode")] public string InvoicePostcode { get; set; }
    [JsonProperty("invoice_city")] public string InvoiceCity { get; set; }
    [JsonProperty("invoice_country_code")] public string InvoiceCountryCode { get; set; }
    /// <summary>
    /// Null unless the caller assigns a list. Each element is an AddOrderProduct.
    /// </summary>
    [JsonProperty("products")] public List<AddOrderProduct> Products { get; set; }
}

public class AddOrderProduct
{
    [JsonProperty("product_id")] public string ProductId { get; set; }
    [JsonProperty("variant_id")] public string VariantId { get; set; }
    [JsonProperty("name")] public string Name { get; set; }
    [JsonProperty("sku")] public string Sku { get; set; }
    [JsonProperty("ean")] public string Ean { get; set; }
    [JsonProperty("location")] public string Location { get; set; }
    /// <summary>
    /// A single string, unlike ConnectorOrderProduct.Attributes, which is a list of name, value and
    /// price entries. Attributes must therefore be flattened into one text before being sent.
    /// </summary>
    [JsonProperty("attributes")] public string Attributes { get; set; }
    /// <summary>
    /// Price and tax rate are decimals, so they are sent as exact numbers.
    /// </summary>
    [JsonProperty("price_brutto")] public decimal PriceBrutto { get; set; }
    [JsonProperty("tax_rate")] public decimal TaxRate { get; set; }
    /// <summary>
    /// An int, so only whole units can be expressed.
    /// </summary>
    [JsonProperty("quantity")] public int Quantity { get; set; }
    [JsonProperty("weight")] public decimal Weight { get; set; }
}

public class AddOrderResponse : ApiEnvelope
{
    /// <summary>
    /// The id the API assigns to the added order, a long like every other BaseLinker order id here.
    /// It is 0 if the field is absent from the response.
    /// </summary>
    [JsonProperty("order_id")] public long OrderId { get; set; }
}
