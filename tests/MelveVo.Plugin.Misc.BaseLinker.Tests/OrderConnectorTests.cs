/*
 * Runs the BaseLinker shop connector end to end on a test host. Each test seeds orders, products
 * and addresses through the repositories. It then sends form fields as a ConnectorRequest to
 * IBaseLinkerConnectorService and checks the serialized JSON reply or the stored entities.
 * SettingsAsync hands each call a settings object that is passed straight to ExecuteAsync, so
 * changes made to it reach only later calls of that test and are never saved. OrderAsync builds
 * one standard order whose totals the assertions depend on, and ReloadAsync reads it back in a
 * fresh scope. The last tests reach admin endpoints over the host's HTTP client instead of the
 * service.
 */
using MelveVo.Plugin.Misc.BaseLinker.Api;
using MelveVo.Plugin.Misc.BaseLinker.Domain;
using MelveVo.Plugin.Misc.BaseLinker.Services;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.BaseLinker.Tests;

public class OrderConnectorTests
{
    /// <summary>
    /// Loads the stored BaseLinkerSettings and turns AllowOrderAdd on before the optional change
    /// runs, so a test's own change wins. The object is only returned, never saved; RunAsync hands
    /// it to the connector explicitly.
    /// </summary>
    private static async Task<BaseLinkerSettings> SettingsAsync(IServiceProvider services, Action<BaseLinkerSettings> change = null)
    {
        var settings = await services.GetRequiredService<ISettingService>().LoadSettingAsync<BaseLinkerSettings>();
        settings.AllowOrderAdd = true;
        change?.Invoke(settings);
        return settings;
    }

    /// <summary>
    /// Sends the fields to the connector for the first store IStoreService returns. ToDictionary
    /// throws on a repeated key, so each field name may appear once per call.
    /// </summary>
    private static async Task<ConnectorResult> RunAsync(IServiceProvider services, BaseLinkerSettings settings, params (string Key, string Value)[] fields)
    {
        var store = (await services.GetRequiredService<IStoreService>().GetAllStoresAsync())[0];
        var request = new ConnectorRequest(fields.ToDictionary(field => field.Key, field => field.Value), "test");
        return await services.GetRequiredService<IBaseLinkerConnectorService>().ExecuteAsync(store, settings, request);
    }

    /// <summary>
    /// Serializes the connector's Response with ConnectorJson and parses it back, so assertions
    /// read the JSON shape BaseLinker would receive rather than the in-memory objects.
    /// </summary>
    private static async Task<JToken> JsonAsync(IServiceProvider services, BaseLinkerSettings settings, params (string Key, string Value)[] fields) =>
        JToken.Parse(ConnectorJson.Serialize((await RunAsync(services, settings, fields)).Response));

    /// <summary>
    /// Inserts a published, shippable simple product priced 50. The SKU defaults to SH-1, which the
    /// OrdersGet assertions expect as the exported line SKU.
    /// </summary>
    private static Task<Product> ProductAsync(IServiceProvider services, string sku = "SH-1") => TestHost.InsertAsync(services, new Product
    {
        ProductType = ProductType.SimpleProduct, Name = "Shirt", Sku = sku, Price = 50, IsShipEnabled = true, Published = true,
        CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow
    });

    /// <summary>An order of 2 x 61.50 (net 50, 23 %) plus 12.30 shipping, paid, processing.</summary>
    private static async Task<Order> OrderAsync(IServiceProvider services, Action<Order> change = null)
    {
        // Each call inserts its own country, address, product and order, so a test can create
        // several orders without sharing rows. The one address serves as both billing and shipping
        // address.
        var country = await TestHost.InsertAsync(services, new Country { Name = "Poland", TwoLetterIsoCode = "PL" });
        var address = await TestHost.InsertAsync(services, new Address
        {
            FirstName = "Jan", LastName = "Kowalski", Company = "ACME", CountryId = country.Id, City = "Krakow", Address1 = "Rynek 1",
            ZipPostalCode = "30-001", PhoneNumber = "500600700", Email = "jan@example.com", CreatedOnUtc = DateTime.UtcNow
        });
        var product = await ProductAsync(services);
        // The totals agree with each other: the item gives 2 × 61.50 = 123.00 gross, and adding
        // 12.30 shipping makes the 135.30 OrderTotal. TaxRates holds 25.30 of tax at 23 % (23.00
        // on the items plus 2.30 on shipping). Tests that change OrderTotal rely on the gap from
        // this sum.
        var order = new Order
        {
            OrderGuid = Guid.NewGuid(), StoreId = 1, CustomerId = 1, BillingAddressId = address.Id, ShippingAddressId = address.Id,
            OrderStatus = OrderStatus.Processing, PaymentStatus = PaymentStatus.Paid, ShippingStatus = ShippingStatus.NotYetShipped,
            PaymentMethodSystemName = "Payments.CheckMoneyOrder", CustomerCurrencyCode = "PLN", CurrencyRate = 1, ShippingMethod = "Courier",
            OrderShippingInclTax = 12.30m, OrderShippingExclTax = 10m, TaxRates = "23:25.30;", OrderTotal = 135.30m, CreatedOnUtc = DateTime.UtcNow
        };
        // The change runs before the insert, so altered fields such as CreatedOnUtc or StoreId are
        // persisted with the order, and the item below still attaches to its Id.
        change?.Invoke(order);
        await TestHost.InsertAsync(services, order);
        // The item is inserted after the order because it needs order.Id. Its ItemWeight of 0.5 is
        // the value the first OrdersGet test expects converted to kilograms.
        await TestHost.InsertAsync(services, new OrderItem
        {
            OrderItemGuid = Guid.NewGuid(), OrderId = order.Id, ProductId = product.Id, Quantity = 2, UnitPriceInclTax = 61.5m,
            UnitPriceExclTax = 50, PriceInclTax = 123, PriceExclTax = 100, ItemWeight = 0.5m
        });
        return order;
    }

    /// <summary>
    /// Reads the order in a new RunAsync scope, so the values come from the repository after the
    /// connector's changes rather than from an entity the test still holds.
    /// </summary>
    private static Task<Order> ReloadAsync(TestHost host, int id) =>
        host.RunAsync(services => services.GetRequiredService<IRepository<Order>>().GetByIdAsync(id));

    /// <summary>
    /// Returns Unix seconds as a string, as the connector's time fields take them. Callers pass
    /// values built from DateTime.UtcNow, whose Kind is Utc, so the DateTimeOffset has offset zero.
    /// </summary>
    private static string Unix(DateTime date) => new DateTimeOffset(date).ToUnixTimeSeconds().ToString();

    /// <summary>
    /// Returns property names in the order the JSON lists them, which lets the filter tests check
    /// both membership and order. Anything that is not an object, such as the array an empty page
    /// returns, yields no keys.
    /// </summary>
    private static string[] Keys(JToken json) => json is JObject obj ? obj.Properties().Select(p => p.Name).ToArray() : [];

    [Fact]
    public async Task OrdersGet_returns_the_order_with_addresses_items_and_totals_and_records_the_export()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        await host.RunAsync(async services =>
        {
            var order = await OrderAsync(services);
            var weights = services.GetRequiredService<IRepository<MeasureWeight>>();
            // With the kg ratio set to this factor, the exported weight is ItemWeight × ratio: 0.5
            // × 0.45359237 ≈ 0.2268, asserted below as 0.227.
            var kg = await weights.Table.FirstOrDefaultAsync(measure => measure.SystemKeyword == "kg");
            kg.Ratio = 0.45359237m; // the shop weighs in pounds
            await weights.UpdateAsync(kg);
            // The pickuplockerid generic attribute on the order is expected to come back as
            // delivery_point_id.
            await services.GetRequiredService<IGenericAttributeService>().SaveAttributeAsync(order, "pickuplockerid", "KRA01M");
            // A time_from one hour back covers the order just created.
            var json = await JsonAsync(services, await SettingsAsync(services), ("action", "OrdersGet"), ("time_from", Unix(DateTime.UtcNow.AddHours(-1))));

            var item = json[order.Id.ToString()]!;
            Assert.Equal("Jan Kowalski", (string)item["delivery_fullname"]);
            Assert.Equal("PL", (string)item["invoice_country_code"]);
            Assert.Equal("Poland", (string)item["delivery_country"]);
            Assert.Equal("ACME", (string)item["invoice_company"]);
            Assert.Equal("jan@example.com", (string)item["email"]);
            Assert.Equal("PLN", (string)item["currency"]);
            Assert.Equal(12.3m, (decimal)item["delivery_price"]);
            // A Processing order with PaymentStatus Paid exports as paid = 1 with status_id 20.
            Assert.Equal(1, (int)item["paid"]);
            Assert.Equal("20", (string)item["status_id"]);
            Assert.Equal("KRA01M", (string)item["delivery_point_id"]);
            var line = Assert.Single(item["products"]!);
            // The line price is the gross unit price 61.5, and tax is the 23 % rate, not an
            // amount.
            Assert.Equal(("SH-1", 2, 61.5m, 23m, 0.227m), ((string)line["sku"], (int)line["quantity"], (decimal)line["price"], (decimal)line["tax"], (decimal)line["weight"]));

            // OrdersGet itself records the export on the order's link, so one call leaves
            // ExportCount at 1.
            Assert.Equal(1, (await services.GetRequiredService<IBaseLinkerRecordService>().GetLinkByOrderIdAsync(order.Id)).ExportCount);
        });
    }

    [Fact]
    public async Task OrdersGet_filters_by_status_payment_cod_origin_time_id_store_and_page()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        await host.RunAsync(async services =>
        {
            // Eight orders, each differing from the first in something the filters look at. The
            // others are one pending and unpaid, a pending cash-on-delivery one, a cancelled one,
            // one linked as imported from BaseLinker, one 10 days old, one 40 days old and one in
            // store 2.
            var paid = await OrderAsync(services);
            var unpaid = await OrderAsync(services, o => { o.OrderStatus = OrderStatus.Pending; o.PaymentStatus = PaymentStatus.Pending; });
            var cod = await OrderAsync(services, o => { o.PaymentStatus = PaymentStatus.Pending; o.PaymentMethodSystemName = "Payments.CashOnDelivery"; });
            await OrderAsync(services, o => o.OrderStatus = OrderStatus.Cancelled);
            var imported = await OrderAsync(services);
            await TestHost.InsertAsync(services, new BaseLinkerOrderLink { OrderId = imported.Id, StoreId = 1, Direction = OrderLinkDirection.Imported, BaseLinkerOrderId = 77, CreatedOnUtc = DateTime.UtcNow });
            var old = await OrderAsync(services, o => o.CreatedOnUtc = DateTime.UtcNow.AddDays(-10));
            await OrderAsync(services, o => o.CreatedOnUtc = DateTime.UtcNow.AddDays(-40));
            var otherStore = await OrderAsync(services, o => o.StoreId = 2);

            // ExportFromDateUtc 30 days back keeps the 40-day-old order out of every query below.
            // The COD name is given in lower case while the order uses Payments.CashOnDelivery, so
            // the match has to ignore case for the cod order to count as paid.
            var settings = await SettingsAsync(services, s => { s.ExportFromDateUtc = DateTime.UtcNow.AddDays(-30); s.CodPaymentMethodSystemNames = "payments.cashondelivery"; });
            var recent = ("time_from", Unix(DateTime.UtcNow.AddDays(-1)));

            // With time_from one day back and only_paid, paid qualifies and cod counts as paid
            // through TreatCodAsPaid. The unpaid order fails only_paid, and the cancelled one is
            // left out although its payment is Paid. The imported order is excluded as a
            // BaseLinker order, and the store 2 order belongs to another store.
            Assert.Equal([paid.Id.ToString(), cod.Id.ToString()], Keys(await JsonAsync(services, settings, ("action", "OrdersGet"), recent, ("only_paid", "1"))));
            // id_from is inclusive and no time filter applies. Of the orders from cod onward only
            // cod and the 10-day-old one remain; the cancelled, imported, 40-day-old and store 2
            // orders drop out for the reasons above.
            Assert.Equal([cod.Id.ToString(), old.Id.ToString()], Keys(await JsonAsync(services, settings, ("action", "OrdersGet"), ("id_from", cod.Id.ToString()))));
            // order_id picks the single unpaid order even though it is neither paid nor counted as
            // paid.
            Assert.Equal([unpaid.Id.ToString()], Keys(await JsonAsync(services, settings, ("action", "OrdersGet"), ("order_id", unpaid.Id.ToString()))));
            // Both filters apply together. Every order from old onward is older than date_from,
            // before ExportFromDateUtc or in store 2, so nothing is returned.
            Assert.Empty(Keys(await JsonAsync(services, settings, ("action", "OrdersGet"), ("date_from", recent.Item2), ("id_from", old.Id.ToString()))));
            // A page beyond the results comes back as a JSON array, not an object, which Keys
            // reads as empty.
            Assert.Equal(JTokenType.Array, (await JsonAsync(services, settings, ("action", "OrdersGet"), recent, ("page", "2"))).Type);

            // These changes apply to the in-memory object passed to the next call: cod no longer
            // counts as paid, the imported order is allowed and store 2's order is included.
            settings.TreatCodAsPaid = false;
            settings.ExcludeBaseLinkerOrders = false;
            settings.ExportOrdersOfAllStores = true;
            // Ids ascend, so the expected order is paid, imported, then the store 2 order.
            Assert.Equal([paid.Id.ToString(), imported.Id.ToString(), otherStore.Id.ToString()],
                Keys(await JsonAsync(services, settings, ("action", "OrdersGet"), recent, ("only_paid", "1"))));
        });
    }

    [Fact]
    public async Task OrdersGet_spreads_a_discount_over_items_or_adds_a_discount_line_and_a_payment_fee_line()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        await host.RunAsync(async services =>
        {
            // An OrderTotal of 125.30 is 10 less than the 135.30 the line and shipping add up to,
            // and the connector treats that gap as a discount. withFee's 140.30 is exactly 135.30
            // plus the fee of 5, so it leaves no gap.
            var discounted = await OrderAsync(services, o => o.OrderTotal = 125.30m);
            var withFee = await OrderAsync(services, o => { o.PaymentMethodAdditionalFeeInclTax = 5; o.OrderTotal = 140.30m; });
            // Exports one order with the given AdjustmentMode and returns its products array.
            async Task<JToken> ProductsAsync(Order order, OrderAdjustmentMode mode) =>
                (await JsonAsync(services, await SettingsAsync(services, s => s.AdjustmentMode = mode), ("action", "OrdersGet"), ("order_id", order.Id.ToString())))[order.Id.ToString()]!["products"]!;

            // DistributeOverItems takes the 10 off the unit price across the 2 units, 61.5 − 10 /
            // 2 = 56.5, and keeps a single line.
            Assert.Equal(56.5m, (decimal)Assert.Single(await ProductsAsync(discounted, OrderAdjustmentMode.DistributeOverItems))["price"]);

            // SeparateLine keeps the item at 61.5 and appends a −10 line with SKU TOTAL_DISCOUNT.
            var lines = await ProductsAsync(discounted, OrderAdjustmentMode.SeparateLine);
            Assert.Equal([61.5m, -10m], lines.Select(line => (decimal)line["price"]));
            Assert.Equal("TOTAL_DISCOUNT", (string)lines[1]["sku"]);

            // The payment fee becomes its own line of 5, at the same 23 % rate as the item.
            var feeLines = await ProductsAsync(withFee, OrderAdjustmentMode.SeparateLine);
            Assert.Equal([(61.5m, 23m), (5m, 23m)], feeLines.Select(line => ((decimal)line["price"], (decimal)line["tax"])));
        });
    }

    [Fact]
    public async Task OrdersGet_maps_shipped_and_delivered_orders_to_their_own_statuses()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        await host.RunAsync(async services =>
        {
            // All three keep the default Processing status unless changed. The shipping status
            // alone moves the first two to 25 and 27, while Complete gives 30 even though its
            // shipping status is also Delivered.
            var shipped = await OrderAsync(services, o => o.ShippingStatus = ShippingStatus.Shipped);
            var delivered = await OrderAsync(services, o => o.ShippingStatus = ShippingStatus.Delivered);
            var complete = await OrderAsync(services, o => { o.OrderStatus = OrderStatus.Complete; o.ShippingStatus = ShippingStatus.Delivered; });

            // id_from 1 with no time filter returns all three orders.
            var json = await JsonAsync(services, await SettingsAsync(services), ("action", "OrdersGet"), ("id_from", "1"));
            Assert.Equal(["25", "27", "30"], new[] { shipped, delivered, complete }.Select(o => (string)json[o.Id.ToString()]!["status_id"]));
        });
    }

    [Fact]
    public async Task OrderUpdate_marks_paid_registers_the_tracking_number_and_completes_the_order()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        // The order is created in one scope and updated in another, and ReloadAsync reads it in a
        // third, so the assertions see what was stored.
        var order = await host.RunAsync(services => OrderAsync(services, o => o.PaymentStatus = PaymentStatus.Pending));

        await host.RunAsync(async services =>
        {
            var settings = await SettingsAsync(services);
            // counter reports how many of the listed orders_ids were updated.
            Assert.Equal(1, (int)(await JsonAsync(services, settings, ("action", "OrderUpdate"), ("orders_ids", order.Id.ToString()), ("update_type", "paid"), ("update_value", "1")))["counter"]);
            // A delivery_number update creates a shipment carrying the tracking number. It also
            // records the number and the courier name on the order's link.
            await JsonAsync(services, settings, ("action", "OrderUpdate"), ("orders_ids", order.Id.ToString()), ("update_type", "delivery_number"),
                ("update_value", "TRK1"), ("delivery_method_name", "DPD"), ("tracking_url", "https://track.example/TRK1"));
            // Status 30 makes the order Complete; the assertion below shows it also sets
            // ShippingStatus to Delivered.
            await JsonAsync(services, settings, ("action", "OrderUpdate"), ("orders_ids", order.Id.ToString()), ("update_type", "status"), ("update_value", "30"));
        });

        var updated = await ReloadAsync(host, order.Id);
        Assert.Equal((PaymentStatus.Paid, OrderStatus.Complete, ShippingStatus.Delivered), (updated.PaymentStatus, updated.OrderStatus, updated.ShippingStatus));
        await host.RunAsync(async services =>
        {
            // Exactly one shipment exists, the one made by the delivery_number update.
            var shipment = Assert.Single(await services.GetRequiredService<IRepository<Shipment>>().Table.Where(s => s.OrderId == order.Id).ToListAsync());
            Assert.Equal("TRK1", shipment.TrackingNumber);
            var link = await services.GetRequiredService<IBaseLinkerRecordService>().GetLinkByOrderIdAsync(order.Id);
            Assert.Equal(("TRK1", "DPD"), (link.TrackingNumbers, link.CourierName));
        });
    }

    [Fact]
    public async Task OrderUpdate_in_test_mode_or_when_disabled_changes_nothing_and_rejects_unknown_statuses()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        var order = await host.RunAsync(services => OrderAsync(services, o => o.PaymentStatus = PaymentStatus.Pending));

        await host.RunAsync(async services =>
        {
            var testMode = await SettingsAsync(services, s => s.TestMode = true);
            // In TestMode each update type answers as if one order were handled and adds a note
            // mentioning test mode. The checks after the scope show that nothing was written.
            foreach (var (type, value) in new[] { ("status", "40"), ("paid", "1"), ("delivery_number", "TRK9") })
            {
                var result = await RunAsync(services, testMode, ("action", "OrderUpdate"), ("orders_ids", order.Id.ToString()), ("update_type", type), ("update_value", value));
                Assert.Equal(1, result.Count);
                Assert.Contains(result.Notes, note => note.Contains("test mode"));
            }

            // With AllowCancelOrders off, status 40 leaves the order Processing, as the final
            // assertion confirms.
            var noCancel = await SettingsAsync(services, s => s.AllowCancelOrders = false);
            await RunAsync(services, noCancel, ("action", "OrderUpdate"), ("orders_ids", order.Id.ToString()), ("update_type", "status"), ("update_value", "40"));
            // An unknown status id is not an error: the call counts no orders and logs at Warning
            // level.
            var unknown = await RunAsync(services, noCancel, ("action", "OrderUpdate"), ("order_ids", order.Id.ToString()), ("update_type", "status"), ("update_value", "99"));
            Assert.Equal((0, BaseLinkerLogLevel.Warning), (unknown.Count, unknown.LogLevel));

            // An unknown update_type, by contrast, throws a ConnectorException with
            // ErrorBadParameters.
            var error = await Assert.ThrowsAsync<ConnectorException>(() => RunAsync(services, noCancel, ("action", "OrderUpdate"), ("orders_ids", order.Id.ToString()), ("update_type", "nope")));
            Assert.Equal(BaseLinkerDefaults.ErrorBadParameters, error.ErrorCode);
        });

        // Payment stays Pending and the order Processing, and the test-mode delivery_number
        // created no shipment.
        var unchanged = await ReloadAsync(host, order.Id);
        Assert.Equal((PaymentStatus.Pending, OrderStatus.Processing), (unchanged.PaymentStatus, unchanged.OrderStatus));
        Assert.False(await host.RunAsync(services => services.GetRequiredService<IRepository<Shipment>>().Table.AnyAsync(s => s.OrderId == order.Id)));
    }

    [Fact]
    public async Task OrderUpdate_puts_the_tracking_number_on_the_open_shipment_once()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        var (order, shipment) = await host.RunAsync(async services =>
        {
            // The order already has an open shipment that covers both units and has no
            // ShippedDateUtc.
            var order = await OrderAsync(services);
            var shipment = await TestHost.InsertAsync(services, new Shipment { OrderId = order.Id, CreatedOnUtc = DateTime.UtcNow });
            var item = (await services.GetRequiredService<IRepository<OrderItem>>().Table.Where(i => i.OrderId == order.Id).ToListAsync())[0];
            await TestHost.InsertAsync(services, new ShipmentItem { ShipmentId = shipment.Id, OrderItemId = item.Id, Quantity = 2 });
            return (order, shipment);
        });

        await host.RunAsync(async services =>
        {
            var settings = await SettingsAsync(services);
            // The same delivery_number update runs twice to show it takes effect only once.
            foreach (var _ in new[] { 1, 2 })
                await RunAsync(services, settings, ("action", "OrderUpdate"), ("orders_ids", order.Id.ToString()), ("update_type", "delivery_number"), ("update_value", "TRK2"), ("delivery_method_name", "DPD"));
        });

        await host.RunAsync(async services =>
        {
            var shipments = await services.GetRequiredService<IRepository<Shipment>>().Table.Where(s => s.OrderId == order.Id).ToListAsync();
            // No second shipment is made; the existing one gets the tracking number and a shipped
            // date.
            var only = Assert.Single(shipments);
            Assert.Equal((shipment.Id, "TRK2", true), (only.Id, only.TrackingNumber, only.ShippedDateUtc.HasValue));
            // The two calls leave only one customer-visible order note.
            var notes = await services.GetRequiredService<IRepository<OrderNote>>().Table.Where(n => n.OrderId == order.Id && n.DisplayToCustomer).ToListAsync();
            Assert.Single(notes);
        });
    }

    /// <summary>
    /// Builds the OrderAdd form for one BaseLinker order id with a single product line. products is
    /// a JSON array holding the given line object, and its prices are gross.
    /// </summary>
    private static (string, string)[] OrderAddFields(long baseLinkerId, string product) =>
    [
        ("action", "OrderAdd"), ("baselinker_id", baseLinkerId.ToString()), ("delivery_fullname", "Anna Nowak"), ("delivery_address", "Dluga 5"),
        ("delivery_city", "Gdansk"), ("delivery_postcode", "80-001"), ("delivery_country_code", "PL"), ("invoice_fullname", "Anna Nowak"),
        ("invoice_country_code", "PL"), ("email", "anna@example.com"), ("phone", "600"), ("delivery_method", "DPD"), ("delivery_price", "12.30"),
        ("currency", "PLN"), ("paid", "1"), ("products", "[" + product + "]")
    ];

    [Fact]
    public async Task OrderAdd_creates_the_order_with_items_addresses_totals_and_link_once_per_baselinker_id()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        await host.RunAsync(async services =>
        {
            var product = await ProductAsync(services);
            var settings = await SettingsAsync(services);
            // The line names the shop product by id, at 61.5 gross and 23 %, for two units.
            var fields = OrderAddFields(555, $"{{\"product_id\":\"{product.Id}\",\"name\":\"Shirt\",\"price_brutto\":61.5,\"tax_rate\":23,\"quantity\":2}}");

            // The same fields are sent twice; the second call returns the first order's id, and no
            // second order is inserted.
            var orderId = (int)(await JsonAsync(services, settings, fields))["order_id"];
            Assert.Equal(orderId, (int)(await JsonAsync(services, settings, fields))["order_id"]);
            Assert.Equal(1, await services.GetRequiredService<IRepository<Order>>().Table.CountAsync(o => o.Id > 0));

            var order = await services.GetRequiredService<IRepository<Order>>().GetByIdAsync(orderId);
            // Net amounts come from the gross prices and the rate: 123 / 1.23 = 100 subtotal and
            // 12.30 / 1.23 = 10 shipping. The total is 123 + 12.30 = 135.30.
            Assert.Equal((135.30m, 100m, 10m, PaymentStatus.Paid), (order.OrderTotal, order.OrderSubtotalExclTax, order.OrderShippingExclTax, order.PaymentStatus));
            var item = Assert.Single(await services.GetRequiredService<IRepository<OrderItem>>().Table.Where(i => i.OrderId == orderId).ToListAsync());
            Assert.Equal((product.Id, 2, 123m, 100m), (item.ProductId, item.Quantity, item.PriceInclTax, item.PriceExclTax));
            var address = await services.GetRequiredService<IRepository<Address>>().GetByIdAsync(order.ShippingAddressId!.Value);
            // delivery_fullname is split into first and last name on the shipping address.
            Assert.Equal(("Anna", "Nowak", "Gdansk"), (address.FirstName, address.LastName, address.City));
            // The link found by BaseLinker id 555 marks the order as imported.
            Assert.Equal(555, (await services.GetRequiredService<IBaseLinkerRecordService>().GetImportedLinkByBaseLinkerIdAsync(555)).BaseLinkerOrderId);
        });
    }

    [Fact]
    public async Task OrderAdd_resolves_variant_and_sku_then_the_placeholder_and_refuses_unknown_products_without_one()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        await host.RunAsync(async services =>
        {
            var product = await ProductAsync(services);
            var placeholder = await ProductAsync(services, "PLACEHOLDER");
            // A combination of the product with its own SKU and attribute XML, used to check
            // lookup by variant_id and by SKU.
            var red = await TestHost.InsertAsync(services, new ProductAttributeCombination { ProductId = product.Id, Sku = "SH-1-RED", AttributesXml = "<Attributes><ProductAttribute ID=\"1\" /></Attributes>" });
            var settings = await SettingsAsync(services);
            var items = services.GetRequiredService<IRepository<OrderItem>>();
            async Task<OrderItem> AddAsync(long id, string line)
            {
                var orderId = (await RunAsync(services, settings, OrderAddFields(id, line))).OrderId;
                return (await items.Table.Where(i => i.OrderId == orderId).ToListAsync())[0];
            }

            var byVariant = await AddAsync(1, $"{{\"variant_id\":\"{red.Id}\",\"price_brutto\":10,\"quantity\":1}}");
            var bySku = await AddAsync(2, "{\"sku\":\"SH-1-RED\",\"price_brutto\":10,\"quantity\":1}");
            // Both lookups land on the base product and copy the combination's AttributesXml onto
            // the item.
            Assert.All(new[] { byVariant, bySku }, item => Assert.Equal((product.Id, red.AttributesXml), (item.ProductId, item.AttributesXml)));

            // A line whose SKU matches nothing is refused with ErrorProductNotFound while no
            // placeholder product is configured.
            var error = await Assert.ThrowsAsync<ConnectorException>(() => RunAsync(services, settings, OrderAddFields(3, "{\"name\":\"Mug\",\"sku\":\"NONE\",\"price_brutto\":10,\"quantity\":1}")));
            Assert.Equal(BaseLinkerDefaults.ErrorProductNotFound, error.ErrorCode);

            // With a placeholder set, BaseLinker id 3 is tried again and now yields an order, so
            // the refused call did not tie up that id. The line is booked on the placeholder, and
            // the line's name is kept in AttributeDescription.
            settings.OrderAddPlaceholderProductId = placeholder.Id;
            var placed = await AddAsync(3, "{\"name\":\"Mug\",\"sku\":\"NONE\",\"price_brutto\":10,\"quantity\":1}");
            Assert.Equal((placeholder.Id, "Mug"), (placed.ProductId, placed.AttributeDescription));
        });
    }

    [Fact]
    public async Task StatusesList_names_the_shop_statuses_with_shipped_and_delivered()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        await host.RunAsync(async services =>
        {
            var json = await JsonAsync(services, await SettingsAsync(services), ("action", "StatusesList"));
            // Exactly these six ids, sorted for the comparison, each with a non-blank name.
            Assert.Equal(["10", "20", "25", "27", "30", "40"], Keys(json).Order());
            Assert.All(Keys(json), key => Assert.False(string.IsNullOrWhiteSpace((string)json[key])));
        });
    }

    [Fact]
    public async Task DeliveryMethodsList_lists_the_shipping_methods_of_recent_orders()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        await host.RunAsync(async services =>
        {
            // The configured shipping method comes first, followed by the method seen on the
            // recent order, Courier.
            await TestHost.InsertAsync(services, new ShippingMethod { Name = "Pickup" });
            await OrderAsync(services);
            var json = (JObject)await JsonAsync(services, await SettingsAsync(services), ("action", "DeliveryMethodsList"));
            Assert.Equal(["Pickup", "Courier"], json.Properties().Select(p => (string)p.Value));
        });
    }

    [Fact]
    public async Task PaymentMethodsList_lists_the_payment_plugins()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        await host.RunAsync(async services =>
        {
            var json = (JObject)await JsonAsync(services, await SettingsAsync(services), ("action", "PaymentMethodsList"));
            // The two payment methods available in the test host are listed by display name, in
            // this order.
            Assert.Equal(["Cash on delivery", "Check / money order"], json.Properties().Select(p => (string)p.Value));
        });
    }

    [Fact]
    public async Task SelfTest_runs_the_read_actions_and_reaches_the_connector_over_http()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        await host.RunAsync(async services =>
        {
            var settingService = services.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<BaseLinkerSettings>();
            // The password is saved through ISettingService so that the controller, which loads
            // settings itself, sees it.
            settings.CommunicationPassword = "secret";
            await settingService.SaveSettingAsync(settings);
            await OrderAsync(services);
        });
        await host.RunAsync(services => { services.GetRequiredService<IBaseLinkerConnectorService>().ResetFailures(string.Empty); return Task.CompletedTask; });

        // The self-test runs over HTTP and reports one step per action, plus a step whose message
        // is the connector URL.
        var json = JObject.Parse(await (await host.Client.PostAsync("/Admin/BaseLinkerSettings/SelfTest", null)).Content.ReadAsStringAsync());
        Assert.True((bool)json["success"], json.ToString());
        var steps = json["steps"]!.ToDictionary(step => (string)step["name"], step => step);
        // OrdersGet finds the single order created above.
        Assert.Equal(1, (int)steps["OrdersGet"]["items"]);
        Assert.Contains(steps.Values, step => (string)step["message"] == "http://localhost/" + BaseLinkerDefaults.ConnectorPath && (string)step["result"] == "Success");
    }

    [Fact]
    public async Task PreviewJson_shows_the_order_as_exported()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        var order = await host.RunAsync(services => OrderAsync(services));

        // The admin preview returns the same shape as OrdersGet, keyed by order id.
        var json = JObject.Parse(await host.Client.GetStringAsync($"/Admin/BaseLinkerOrder/PreviewJson?orderId={order.Id}"));
        Assert.Equal("SH-1", (string)json[order.Id.ToString()]!["products"]![0]!["sku"]);
        Assert.Equal(12.3m, (decimal)json[order.Id.ToString()]!["delivery_price"]);
    }
}
