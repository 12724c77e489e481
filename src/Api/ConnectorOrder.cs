/*
 * Describes an order as the connector returns it, with JSON names matching BaseLinker's fields
 * rather than the C# property names. ConnectorOrder holds buyer, delivery, invoice, payment and
 * status data and a list of ConnectorOrderProduct items. Each item may carry a list of
 * ConnectorAttribute entries.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.BaseLinker.Api;

/// <summary>
/// Order in the OrdersGet response (BaseLinker's field names).
/// </summary>
public class ConnectorOrder
{
    [JsonProperty("delivery_fullname")] public string DeliveryFullName { get; set; }
    [JsonProperty("delivery_company")] public string DeliveryCompany { get; set; }
    [JsonProperty("delivery_address")] public string DeliveryAddress { get; set; }
    [JsonProperty("delivery_city")] public string DeliveryCity { get; set; }
    [JsonProperty("delivery_postcode")] public string DeliveryPostcode { get; set; }
    /// <summary>
    /// Delivery and invoice addresses carry a state code, whereas AddOrderRequest has a
    /// delivery_state field instead.
    /// </summary>
    [JsonProperty("delivery_state_code")] public string DeliveryStateCode { get; set; }
    [JsonProperty("delivery_country")] public string DeliveryCountry { get; set; }
    [JsonProperty("delivery_country_code")] public string DeliveryCountryCode { get; set; }
    [JsonProperty("invoice_fullname")] public string InvoiceFullName { get; set; }
    [JsonProperty("invoice_company")] public string InvoiceCompany { get; set; }
    [JsonProperty("invoice_address")] public string InvoiceAddress { get; set; }
    [JsonProperty("invoice_city")] public string InvoiceCity { get; set; }
    [JsonProperty("invoice_state_code")] public string InvoiceStateCode { get; set; }
    [JsonProperty("invoice_postcode")] public string InvoicePostcode { get; set; }
    [JsonProperty("invoice_country")] public string InvoiceCountry { get; set; }
    [JsonProperty("invoice_country_code")] public string InvoiceCountryCode { get; set; }
    [JsonProperty("invoice_nip")] public string InvoiceNip { get; set; }
    [JsonProperty("delivery_point_id")] public string DeliveryPointId { get; set; }
    [JsonProperty("delivery_point_name")] public string DeliveryPointName { get; set; }
    [JsonProperty("delivery_point_address")] public string DeliveryPointAddress { get; set; }
    [JsonProperty("delivery_point_postcode")] public string DeliveryPointPostcode { get; set; }
    [JsonProperty("delivery_point_city")] public string DeliveryPointCity { get; set; }
    [JsonProperty("phone")] public string Phone { get; set; }
    [JsonProperty("email")] public string Email { get; set; }
    /// <summary>
    /// date_add and paid_time are long timestamps, so a DateTime must be converted before it is
    /// assigned. Both are 0 when unset.
    /// </summary>
    [JsonProperty("date_add")] public long DateAdd { get; set; }
    [JsonProperty("payment_method_id")] public string PaymentMethodId { get; set; }
    [JsonProperty("payment_method")] public string PaymentMethod { get; set; }
    /// <summary>
    /// payment_method_cod, paid and want_invoice are ints rather than bools, so Newtonsoft writes
    /// them as JSON numbers. AddOrderRequest carries the first two as bools.
    /// </summary>
    [JsonProperty("payment_method_cod")] public int PaymentMethodCod { get; set; }
    [JsonProperty("payment_external_id")] public string PaymentExternalId { get; set; }
    [JsonProperty("currency")] public string Currency { get; set; }
    [JsonProperty("user_comments")] public string UserComments { get; set; }
    /// <summary>
    /// Separate from user_comments, so a short form and a long form of the buyer's comment can both
    /// be given.
    /// </summary>
    [JsonProperty("user_comments_long")] public string UserCommentsLong { get; set; }
    [JsonProperty("admin_comments")] public string AdminComments { get; set; }
    /// <summary>
    /// A string, although ApiOrderStatus.Id and the request models use int for status ids. An int
    /// id must be turned into text before it is assigned here.
    /// </summary>
    [JsonProperty("status_id")] public string StatusId { get; set; }
    [JsonProperty("delivery_method_id")] public string DeliveryMethodId { get; set; }
    [JsonProperty("delivery_method")] public string DeliveryMethod { get; set; }
    /// <summary>
    /// A decimal, matching AddOrderRequest.DeliveryPrice, so the amount goes out without binary
    /// rounding.
    /// </summary>
    [JsonProperty("delivery_price")] public decimal DeliveryPrice { get; set; }
    [JsonProperty("paid")] public int Paid { get; set; }
    [JsonProperty("paid_time")] public long PaidTime { get; set; }
    [JsonProperty("want_invoice")] public int WantInvoice { get; set; }
    [JsonProperty("extra_field_1")] public string ExtraField1 { get; set; }
    [JsonProperty("extra_field_2")] public string ExtraField2 { get; set; }
    /// <summary>
    /// Null unless assigned. Each element is a ConnectorOrderProduct.
    /// </summary>
    [JsonProperty("products")] public List<ConnectorOrderProduct> Products { get; set; }
}

public class ConnectorOrderProduct
{
    /// <summary>
    /// The product id is a string here, like AddOrderProduct.ProductId, so numeric ids are carried
    /// as text.
    /// </summary>
    [JsonProperty("id")] public string Id { get; set; }
    [JsonProperty("variant_id")] public string VariantId { get; set; }
    [JsonProperty("name")] public string Name { get; set; }
    /// <summary>
    /// An int, so only whole units are listed.
    /// </summary>
    [JsonProperty("quantity")] public int Quantity { get; set; }
    /// <summary>
    /// Price, weight and tax are decimals, so they serialize as exact numbers.
    /// </summary>
    [JsonProperty("price")] public decimal Price { get; set; }
    [JsonProperty("weight")] public decimal Weight { get; set; }
    [JsonProperty("tax")] public decimal Tax { get; set; }
    [JsonProperty("ean")] public string Ean { get; set; }
    [JsonProperty("sku")] public string Sku { get; set; }
    [JsonProperty("location")] public string Location { get; set; }
    /// <summary>
    /// A structured list, whereas AddOrderProduct.Attributes is a single string. Null unless
    /// assigned.
    /// </summary>
    [JsonProperty("attributes")] public List<ConnectorAttribute> Attributes { get; set; }
}

public class ConnectorAttribute
{
    [JsonProperty("name")] public string Name { get; set; }
    [JsonProperty("value")] public string Value { get; set; }
    /// <summary>
    /// Each attribute carries its own decimal price next to its name and value.
    /// </summary>
    [JsonProperty("price")] public decimal Price { get; set; }
}
