// Stand-in: replacement of BaseLinker's API server (BaseLinkerDefaults.ApiUrl), answering in-process the API methods
// the plugin calls. Every answer comes from the state built by the calls, kept in a file so that a restart goes on
// from where it stopped; nothing is canned.
using System.Globalization;
using System.Net;
using System.Text;
using MelveVo.Plugin.Misc.BaseLinker.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Nop.Web.OutsideServers;

/// <summary>
/// Order kept by the replacement: the fields addOrder sent and each change made afterwards.
/// </summary>
public class BaseLinkerApiOrder
{
    public long OrderId { get; init; }
    public int SourceId { get; init; }
    public string SourceType { get; init; }
    public string ShopOrderId { get; init; }
    public long DateAdd { get; init; }
    public decimal Total { get; init; }
    /// <summary>Parameters addOrder sent, as sent.</summary>
    public JObject Fields { get; init; }
    public int StatusId { get; set; }
    public decimal PaymentDone { get; set; }
    public bool Paid => PaymentDone > 0 && PaymentDone >= Total;
    public List<BaseLinkerApiPackage> Packages { get; } = new();
    /// <summary>Each later call on the order: method name and the parameters sent.</summary>
    public List<(string Method, JObject Parameters)> Changes { get; } = new();
}

public record BaseLinkerApiPackage(long PackageId, string CourierCode, string PackageNumber, long PickupDate);

/// <summary>
/// Replacement of BaseLinker's API (register as singleton); its orders and next ids live in <c>_stateFile</c>.
/// </summary>
public class BaseLinkerApiReplacement
{
    #region Fields

    private static readonly JsonSerializerSettings ParseSettings = new()
    {
        FloatParseHandling = FloatParseHandling.Decimal,
        DateParseHandling = DateParseHandling.None
    };

    private readonly string _token;
    private readonly Dictionary<string, Dictionary<string, string>> _sources;
    private readonly List<ApiOrderStatus> _statuses;
    private readonly string _stateFile;
    private readonly object _lock = new();
    private readonly State _state;

    /// <summary>What the replacement keeps over a restart.</summary>
    private class State
    {
        public Dictionary<long, BaseLinkerApiOrder> Orders { get; } = new();
        public long LastOrderId { get; set; }
        public long LastPackageId { get; set; }
    }

    #endregion

    #region Ctor

    /// <param name="token">API token the requests must carry in X-BLToken.</param>
    /// <param name="sources">Order sources: source type (e.g. "shop", "personal") → source id → name.</param>
    /// <param name="statuses">Order statuses of the account.</param>
    /// <param name="stateFile">The JSON file that keeps the orders and the next ids; read here if it exists.</param>
    public BaseLinkerApiReplacement(string token, IDictionary<string, IDictionary<string, string>> sources, IEnumerable<ApiOrderStatus> statuses, string stateFile)
    {
        _stateFile = stateFile;
        _state = File.Exists(stateFile) ? JsonConvert.DeserializeObject<State>(File.ReadAllText(stateFile), ParseSettings) : new State();
        _token = token;
        _sources = (sources ?? new Dictionary<string, IDictionary<string, string>>())
            .ToDictionary(group => group.Key, group => new Dictionary<string, string>(group.Value ?? new Dictionary<string, string>()));
        _statuses = statuses?.ToList() ?? new List<ApiOrderStatus>();
    }

    #endregion

    #region Properties

    /// <summary>Orders created by addOrder, oldest first (a snapshot of the list).</summary>
    public IReadOnlyCollection<BaseLinkerApiOrder> Orders
    {
        get { lock (_lock) return _state.Orders.Values.OrderBy(order => order.OrderId).ToList(); }
    }

    #endregion

    #region Utilities

    private static HttpResponseMessage Answer(object body) => new(HttpStatusCode.OK)
    {
        Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
    };

    private static HttpResponseMessage Error(string code, string message) =>
        Answer(new { status = "ERROR", error_code = code, error_message = message });

    private static HttpResponseMessage Success(JObject fields)
    {
        var body = new JObject { ["status"] = "SUCCESS" };
        body.Merge(fields);
        return Answer(body);
    }

    private static Dictionary<string, string> ParseForm(string body) => body
        .Split('&', StringSplitOptions.RemoveEmptyEntries)
        .Select(pair => pair.Split('=', 2))
        .GroupBy(pair => Decode(pair[0]))
        .ToDictionary(group => group.Key, group => Decode(group.First().ElementAtOrDefault(1) ?? string.Empty));

    private static string Decode(string value) => Uri.UnescapeDataString(value.Replace('+', ' '));

    private static long Long(JToken token) =>
        token == null || token.Type == JTokenType.Null || token.ToString() == string.Empty ? 0 : token.Value<long>();

    private static decimal Decimal(JToken token) =>
        token == null || token.Type == JTokenType.Null || token.ToString() == string.Empty ? 0 : token.Value<decimal>();

    /// <summary>Writes the state after a change.</summary>
    private void Save() => File.WriteAllText(_stateFile, JsonConvert.SerializeObject(_state));

    private string SourceTypeOf(long sourceId) => _sources
        .FirstOrDefault(group => group.Value.ContainsKey(sourceId.ToString(CultureInfo.InvariantCulture))).Key;

    #endregion

    #region Methods

    /// <summary>
    /// Answers one API request (POST form fields "method" and "parameters", header X-BLToken).
    /// </summary>
    public async Task<HttpResponseMessage> HandleAsync(HttpRequestMessage request)
    {
        var form = ParseForm(request.Content == null ? string.Empty : await request.Content.ReadAsStringAsync());
        var token = request.Headers.TryGetValues("X-BLToken", out var values) ? values.FirstOrDefault() : form.GetValueOrDefault("token");

        if (string.IsNullOrEmpty(_token) || token != _token)
            return Error("ERROR_BAD_TOKEN", "Invalid user token");

        try
        {
            var parameters = JsonConvert.DeserializeObject<JObject>(form.GetValueOrDefault("parameters") ?? "{}", ParseSettings) ?? new JObject();
            lock (_lock)
            {
                // No call is ever refused for exceeding a request limit here, unlike BaseLinker,
                // which limits the requests a token may make per minute and answers with an error
                // when that limit is exceeded.
                return form.GetValueOrDefault("method") switch
                {
                    BaseLinkerApiMethods.GetOrderSources => Success(new JObject { ["sources"] = JObject.FromObject(_sources) }),
                    BaseLinkerApiMethods.GetOrderStatusList => Success(new JObject { ["statuses"] = JArray.FromObject(_statuses) }),
                    BaseLinkerApiMethods.AddOrder => AddOrder(parameters),
                    BaseLinkerApiMethods.GetOrders => GetOrders(parameters),
                    BaseLinkerApiMethods.SetOrderStatus or BaseLinkerApiMethods.SetOrderPayment or BaseLinkerApiMethods.CreatePackageManual
                        => ChangeOrder(form["method"], parameters),
                    var method => Error("ERROR_UNKNOWN_METHOD", $"An unknown method: {method}")
                };
            }
        }
        catch (Exception exception) when (exception is JsonException or FormatException or InvalidCastException or OverflowException or ArgumentException)
        {
            return Error("ERROR_PARAMETERS", "Invalid value in the parameters: " + exception.Message);
        }
    }

    private HttpResponseMessage AddOrder(JObject parameters)
    {
        var sourceId = Long(parameters["custom_source_id"]);
        var sourceType = sourceId > 0 ? SourceTypeOf(sourceId) : "personal";
        if (sourceType == null)
            return Error("ERROR_SOURCE_NOT_FOUND", $"Order source {sourceId} does not exist");

        var statusId = (int)Long(parameters["order_status_id"]);
        if (statusId > 0 && _statuses.All(status => status.Id != statusId))
            return Error("ERROR_STATUS_NOT_FOUND", $"Order status {statusId} does not exist");

        var total = Decimal(parameters["delivery_price"]) + (parameters["products"] as JArray ?? new JArray())
            .Sum(product => Decimal(product["price_brutto"]) * Decimal(product["quantity"]));
        var paid = parameters["paid"]?.ToString() is "1" or "True" or "true";

        var order = new BaseLinkerApiOrder
        {
            OrderId = ++_state.LastOrderId,
            SourceId = (int)sourceId,
            SourceType = sourceType,
            // shop_order_id (and filter_shop_order_id in getOrders): the names the plugin sends; the stored docs lack them
            ShopOrderId = parameters["shop_order_id"]?.ToString() ?? string.Empty,
            DateAdd = Long(parameters["date_add"]) > 0 ? Long(parameters["date_add"]) : DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            Total = total,
            Fields = (JObject)parameters.DeepClone(),
            StatusId = statusId > 0 ? statusId : _statuses.FirstOrDefault()?.Id ?? 0,
            PaymentDone = paid ? total : 0
        };
        _state.Orders.Add(order.OrderId, order);
        Save();

        return Success(new JObject { ["order_id"] = order.OrderId });
    }

    private HttpResponseMessage GetOrders(JObject parameters)
    {
        var orderId = Long(parameters["order_id"]);
        var sourceType = parameters["filter_order_source"]?.ToString();
        var sourceId = Long(parameters["filter_order_source_id"]);
        var shopOrderId = parameters["filter_shop_order_id"]?.ToString();
        // get_unconfirmed_orders is ignored and every order is reported as confirmed, with
        // date_confirmed equal to date_add, unlike BaseLinker, which returns only confirmed orders
        // unless that flag is set.
        var dateFrom = Long(parameters["date_confirmed_from"]);

        var orders = _state.Orders.Values
            .Where(order => orderId <= 0 || order.OrderId == orderId)
            .Where(order => string.IsNullOrEmpty(sourceType) || order.SourceType == sourceType)
            .Where(order => sourceId <= 0 || order.SourceId == sourceId)
            .Where(order => string.IsNullOrEmpty(shopOrderId) || order.ShopOrderId == shopOrderId)
            .Where(order => order.DateAdd >= dateFrom)
            .OrderBy(order => order.DateAdd).ThenBy(order => order.OrderId)
            .Take(100)
            .Select(order =>
            {
                var item = (JObject)order.Fields.DeepClone();
                item.Merge(new JObject
                {
                    ["order_id"] = order.OrderId,
                    ["shop_order_id"] = order.ShopOrderId,
                    ["order_source"] = order.SourceType,
                    ["order_source_id"] = order.SourceId,
                    ["order_status_id"] = order.StatusId,
                    ["date_add"] = order.DateAdd,
                    ["date_confirmed"] = order.DateAdd,
                    ["confirmed"] = true,
                    ["payment_done"] = order.PaymentDone
                });
                return item;
            });

        return Success(new JObject { ["orders"] = new JArray(orders) });
    }

    private HttpResponseMessage ChangeOrder(string method, JObject parameters)
    {
        var orderId = Long(parameters["order_id"]);
        if (!_state.Orders.TryGetValue(orderId, out var order))
            return Error("ERROR_ORDER_NOT_FOUND", $"Order {orderId} does not exist");

        var answer = new JObject();
        switch (method)
        {
            case BaseLinkerApiMethods.SetOrderStatus:
                var statusId = (int)Long(parameters["status_id"]);
                if (_statuses.All(status => status.Id != statusId))
                    return Error("ERROR_STATUS_NOT_FOUND", $"Order status {statusId} does not exist");
                order.StatusId = statusId;
                break;

            case BaseLinkerApiMethods.SetOrderPayment:
                order.PaymentDone = Decimal(parameters["payment_done"]);
                break;

            default:
                var courier = parameters["courier_code"]?.ToString();
                var number = parameters["package_number"]?.ToString();
                if (string.IsNullOrWhiteSpace(courier) || string.IsNullOrWhiteSpace(number))
                    return Error("ERROR_PARAMETERS", "courier_code and package_number are required");
                var package = new BaseLinkerApiPackage(++_state.LastPackageId, courier, number, Long(parameters["pickup_date"]));
                order.Packages.Add(package);
                answer["package_id"] = package.PackageId;
                answer["package_number"] = package.PackageNumber;
                break;
        }

        order.Changes.Add((method, (JObject)parameters.DeepClone()));
        Save();
        return Success(answer);
    }

    #endregion
}
