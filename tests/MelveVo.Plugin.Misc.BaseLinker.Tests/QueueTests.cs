/*
 * Checks the outbound side of the plugin. Order changes queue BaseLinkerQueueItem rows,
 * IBaseLinkerApiService.ProcessQueueAsync or BaseLinkerTask sends them, and BaseLinkerApiClient
 * talks to the API. StartAsync configures a host with the API on and the six shop statuses mapped
 * to ids 101–106, so queued status payloads read as those ids. Items are queued either by real
 * admin actions over the host's HTTP client or directly with AddItemAsync. Results are read from
 * the queue table and from the host's BaseLinkerApiReplacement. The last tests build a
 * BaseLinkerApiClient over FakeApi to check the envelope, errors, retries and the per-token
 * rate-limit block.
 */
using System.Net;
using MelveVo.Plugin.Misc.BaseLinker.Api;
using MelveVo.Plugin.Misc.BaseLinker.Domain;
using MelveVo.Plugin.Misc.BaseLinker.Logger;
using MelveVo.Plugin.Misc.BaseLinker.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Nop.Web.OutsideServers;

namespace MelveVo.Plugin.Misc.BaseLinker.Tests;

public class QueueTests
{
    private const string Token = "standin-baselinker-token";

    /// <summary>Answers every request with the given function and keeps the requests' form bodies.</summary>
    private sealed class FakeApi(Func<HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Each entry is the X-BLToken header and the form body joined by '|'. The list grows with
        /// every attempt, so its count shows how many requests were actually sent.
        /// </summary>
        public List<string> Bodies { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The request is recorded before answer runs, so even an answer that throws leaves a
            // body behind. Single fails the call if the token header is missing or repeated.
            Bodies.Add(request.Headers.GetValues("X-BLToken").Single() + "|" + await request.Content!.ReadAsStringAsync(cancellationToken));
            return answer();
        }
    }

    private static HttpResponseMessage Reply(HttpStatusCode code, string body) => new(code) { Content = new StringContent(body) };

    /// <summary>BaseLinker's limit error naming the end of the block in its (Warsaw) time.</summary>
    private static HttpResponseMessage LimitReply(int minutes) => Reply(HttpStatusCode.OK, "{\"status\":\"ERROR\",\"error_code\":\"ERROR_LIMIT\",\"error_message\":\"Query limit exceeded, token blocked until "
        + $"{TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow.AddMinutes(minutes), TimeZoneInfo.FindSystemTimeZoneById("Europe/Warsaw")):yyyy-MM-dd HH:mm:ss}.\"}}");

    /// <summary>
    /// Starts a host and saves settings that switch the API on with a token and source id 1001 and
    /// map the six shop statuses to 101–106. change runs after these, so a test can override any of
    /// them, the token included.
    /// </summary>
    private static async Task<TestHost> StartAsync(bool licensed = true, Action<BaseLinkerSettings> change = null)
    {
        var host = await TestHost.StartAsync(licensed);
        await host.ChangeSettingsAsync<BaseLinkerSettings>(settings =>
        {
            settings.ApiEnabled = true;
            settings.ApiToken = Token;
            settings.ShopSourceId = 1001;
            (settings.StatusIdPending, settings.StatusIdProcessing, settings.StatusIdShipped) = (101, 102, 103);
            (settings.StatusIdDelivered, settings.StatusIdComplete, settings.StatusIdCancelled) = (104, 105, 106);
            change?.Invoke(settings);
        });
        return host;
    }

    /// <summary>
    /// A Pending, unpaid order in store 1 with 100 of goods plus 10 shipping, total 110, which the
    /// task test expects as the pushed payment. The product and address are inserted first because
    /// the order and item refer to their ids.
    /// </summary>
    private static Task<Order> CreateOrderAsync(TestHost host) => host.RunAsync(async services =>
    {
        var product = new Product { Name = "Mug", Sku = "MUG-1", IsShipEnabled = true, Published = true };
        await services.GetRequiredService<IRepository<Product>>().InsertAsync(product);
        var address = new Address { FirstName = "Ann", LastName = "Smith", Email = "ann@example.com", City = "Gdansk", Address1 = "Long 1", ZipPostalCode = "80-001" };
        await services.GetRequiredService<IRepository<Address>>().InsertAsync(address);
        var order = new Order
        {
            OrderGuid = Guid.NewGuid(), StoreId = 1, BillingAddressId = address.Id, ShippingAddressId = address.Id, OrderStatus = OrderStatus.Pending,
            ShippingStatus = ShippingStatus.NotYetShipped, PaymentStatus = PaymentStatus.Pending, PaymentMethodSystemName = "Payments.CheckMoneyOrder",
            ShippingMethod = "Ground", CustomerCurrencyCode = "USD", CurrencyRate = 1, OrderSubtotalInclTax = 100, OrderShippingInclTax = 10,
            OrderTotal = 110, CreatedOnUtc = DateTime.UtcNow
        };
        await services.GetRequiredService<IRepository<Order>>().InsertAsync(order);
        await services.GetRequiredService<IRepository<OrderItem>>().InsertAsync(new OrderItem
        {
            OrderItemGuid = Guid.NewGuid(), OrderId = order.Id, ProductId = product.Id, Quantity = 1,
            UnitPriceInclTax = 100, UnitPriceExclTax = 100, PriceInclTax = 100, PriceExclTax = 100
        });
        return order;
    });

    /// <summary>
    /// All queue rows in id order, which is the order they were queued in.
    /// </summary>
    private static Task<List<BaseLinkerQueueItem>> QueueAsync(TestHost host) =>
        host.RunAsync(async services => services.GetRequiredService<IRepository<BaseLinkerQueueItem>>().Table.OrderBy(item => item.Id).ToList());

    /// <summary>
    /// Queues an item directly through the record service, without any change to the order.
    /// </summary>
    private static Task AddItemAsync(TestHost host, Order order, QueueAction action, string payload = null, int shipmentId = 0) =>
        host.RunAsync(services => services.GetRequiredService<IBaseLinkerRecordService>().QueueAsync(order.StoreId, order.Id, action, shipmentId, payload));

    /// <summary>Marks the oldest queue item as failed after its attempts.</summary>
    private static Task FailFirstItemAsync(TestHost host) => host.RunAsync(async services =>
    {
        // The oldest item gets eight attempts, a Failed status and a next attempt a day away, so
        // an ordinary queue run leaves it alone.
        var item = services.GetRequiredService<IRepository<BaseLinkerQueueItem>>().Table.OrderBy(item => item.Id).First();
        (item.Status, item.Attempts, item.LastError, item.NextAttemptOnUtc) = (QueueStatus.Failed, 8, "earlier error", DateTime.UtcNow.AddDays(1));
        await services.GetRequiredService<IBaseLinkerRecordService>().UpdateQueueItemAsync(item);
    });

    private static Task<BaseLinkerRunResult> RunQueueAsync(TestHost host) =>
        host.RunAsync(services => services.GetRequiredService<IBaseLinkerApiService>().ProcessQueueAsync(null, true));

    /// <summary>
    /// Taken from the root provider, so the same instance sees the calls made from every scope, and
    /// its Orders list what reached BaseLinker.
    /// </summary>
    private static BaseLinkerApiReplacement Api(TestHost host) => host.App.Services.GetRequiredService<BaseLinkerApiReplacement>();

    /// <summary>
    /// Posts an empty form and returns the raw body, which the admin actions answer with JSON.
    /// </summary>
    private static async Task<string> PostAsync(TestHost host, string url)
    {
        var response = await host.Client.PostAsync(url, new FormUrlEncodedContent([]));
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>On the order page: status Processing, paid, a shipment with a tracking number sent.</summary>
    private static async Task MakeChangesOnOrderPageAsync(TestHost host, Order order)
    {
        // Each admin action is a separate request, and each is expected to queue its own push, in
        // this order.
        await PostAsync(host, $"/Admin/Order/ChangeStatus?id={order.Id}&orderStatus={(int)OrderStatus.Processing}");
        await PostAsync(host, $"/Admin/Order/MarkAsPaid?id={order.Id}");
        await PostAsync(host, $"/Admin/Order/AddShipment?id={order.Id}&trackingNumber=TRACK-1");
        // Single holds because the order has exactly one shipment, the one just added.
        var shipmentId = await host.RunAsync(async services => services.GetRequiredService<IRepository<Shipment>>().Table.Single().Id);
        await PostAsync(host, $"/Admin/Order/Ship?id={order.Id}&shipmentId={shipmentId}");
    }

    [Fact]
    public async Task Order_page_changes_queue_status_payment_and_package_pushes()
    {
        await using var host = await StartAsync();
        var order = await CreateOrderAsync(host);

        await MakeChangesOnOrderPageAsync(host, order);

        // Through StartAsync's settings, Processing maps to 102 and Shipped to 103. The payment
        // and package pushes carry no payload, and the package push names its shipment through
        // ShipmentId instead.
        var items = await QueueAsync(host);
        Assert.Equal(new[] { (QueueAction.StatusPush, "102"), (QueueAction.PaymentPush, null), (QueueAction.PackagePush, null), (QueueAction.StatusPush, "103") },
            items.Select(item => (item.Action, item.Payload)));
        Assert.True(items[2].ShipmentId > 0);
        Assert.All(items, item => Assert.Equal((order.Id, QueueStatus.Pending), (item.OrderId, item.Status)));

        // cancelled by mistake and set back before the queue runs: BaseLinker must end on Processing
        await PostAsync(host, $"/Admin/Order/ChangeStatus?id={order.Id}&orderStatus={(int)OrderStatus.Cancelled}");
        await PostAsync(host, $"/Admin/Order/ChangeStatus?id={order.Id}&orderStatus={(int)OrderStatus.Processing}");
        // Both changes are queued in order, so the queue replays Cancelled and then Processing.
        Assert.Equal(["106", "102"], (await QueueAsync(host)).Skip(4).Select(item => item.Payload));
    }

    [Fact]
    public async Task After_a_restart_a_push_reaches_the_BaseLinker_order_made_before_it_and_a_new_order_gets_a_new_id()
    {
        // The first host is started without await using and stopped explicitly, and the second
        // host is started on its Directory.
        var first = await StartAsync();
        var order = await CreateOrderAsync(first);
        await AddItemAsync(first, order, QueueAction.StatusPush, "102");
        await RunQueueAsync(first);
        await first.StopAsync();

        await using var second = await TestHost.StartAsync(licensed: true, directory: first.Directory);
        await AddItemAsync(second, order, QueueAction.StatusPush, "105");
        var other = await CreateOrderAsync(second);
        await AddItemAsync(second, other, QueueAction.StatusPush, "102");
        await RunQueueAsync(second);

        // BaseLinker order 1, made by the first host, receives the later 105. The order created
        // after the restart gets order 2 rather than reusing an id.
        Assert.Equal(new[] { (1L, order.Id.ToString(), 105), (2L, other.Id.ToString(), 102) },
            Api(second).Orders.Select(blOrder => (blOrder.OrderId, blOrder.ShopOrderId, blOrder.StatusId)));
    }

    [Fact]
    public async Task No_push_is_queued_for_an_inbound_connector_request_or_a_switched_off_push_type()
    {
        // Payment pushes are switched off for this host.
        await using var host = await StartAsync(change: settings => settings.PushPayment = false);
        var order = await CreateOrderAsync(host);

        await host.RunAsync(async services =>
        {
            var accessor = services.GetRequiredService<IHttpContextAccessor>();
            accessor.HttpContext = new DefaultHttpContext();
            // The inbound flag in HttpContext.Items marks the cancel as coming from a connector
            // request, so it queues no status push.
            accessor.HttpContext.Items[BaseLinkerDefaults.InboundContextKey] = true;
            await services.GetRequiredService<IOrderProcessingService>().CancelOrderAsync(order, false);
            // Without the flag, marking the order paid is still not queued, because PushPayment is
            // off.
            accessor.HttpContext = null;
            await services.GetRequiredService<IOrderProcessingService>().MarkOrderAsPaidAsync(order);
        });

        Assert.Empty(await QueueAsync(host));
    }

    [Fact]
    public async Task Task_delivers_the_pushes_to_BaseLinker_and_prunes_old_log_rows_and_done_items()
    {
        await using var host = await StartAsync();
        var order = await CreateOrderAsync(host);
        await MakeChangesOnOrderPageAsync(host, order);
        // Rows dated 40 days back, old enough for the task's cleanup to prune.
        var old = DateTime.UtcNow.AddDays(-40);
        await host.RunAsync(async services =>
        {
            await services.GetRequiredService<IRepository<BaseLinkerLog>>().InsertAsync(new BaseLinkerLog { ActionName = "old", Message = "old", CreatedOnUtc = old });
            // An old Done item and an old Failed item for an unrelated order; after the task only
            // the Failed one is expected to remain.
            foreach (var status in new[] { QueueStatus.Done, QueueStatus.Failed })
                await services.GetRequiredService<IRepository<BaseLinkerQueueItem>>().InsertAsync(new BaseLinkerQueueItem { OrderId = 999, Status = status, CreatedOnUtc = old, NextAttemptOnUtc = old });
        });

        await host.RunAsync(services => services.GetRequiredService<BaseLinkerTask>().ExecuteAsync());

        // The four queued pushes reach one BaseLinker order, created with source id 1001 from the
        // settings and the shop order id.
        var blOrder = Assert.Single(Api(host).Orders);
        Assert.Equal((1001, order.Id.ToString(), 103), (blOrder.SourceId, blOrder.ShopOrderId, blOrder.StatusId));
        // The pushed payment is the order total, 110.
        Assert.Equal(110m, blOrder.PaymentDone);
        // The package takes the order's shipping method as courier code and the shipment's
        // tracking number.
        Assert.Equal(("Ground", "TRACK-1"), (blOrder.Packages.Single().CourierCode, blOrder.Packages.Single().PackageNumber));
        Assert.Equal(new[] { "setOrderStatus", "setOrderPayment", "createPackageManual", "setOrderStatus" }, blOrder.Changes.Select(change => change.Method));
        Assert.Equal("Mug", blOrder.Fields["products"]![0]!["name"]!.ToString());

        var items = await QueueAsync(host);
        // The four new items are Done. Of the two old ones, the Done item was pruned and the
        // Failed one kept.
        Assert.Equal(new[] { QueueStatus.Done, QueueStatus.Done, QueueStatus.Done, QueueStatus.Done, QueueStatus.Failed }, items.Select(item => item.Status));
        await host.RunAsync(async services =>
        {
            var link = await services.GetRequiredService<IBaseLinkerRecordService>().GetLinkByOrderIdAsync(order.Id);
            // The link holds the BaseLinker order id, the tracking number and 103 as the last
            // status pushed.
            Assert.Equal((blOrder.OrderId, "TRACK-1", 103), (link.BaseLinkerOrderId, link.TrackingNumbers, link.LastPushedStatusId));
            var logs = services.GetRequiredService<IRepository<BaseLinkerLog>>().Table.ToList();
            Assert.DoesNotContain(logs, log => log.ActionName == "old");
            // Each status push logs an ApiPush row whose Details JSON carries the status_id sent.
            Assert.Equal(new[] { 102, 103 }, logs.Where(log => log.LogType == BaseLinkerLogType.ApiPush && log.ActionName == nameof(QueueAction.StatusPush))
                .Select(log => JObject.Parse(log.Details)["status_id"]!.Value<int>()).Order());
        });
    }

    [Fact]
    public async Task Manual_run_reports_its_counts()
    {
        // With PushPayment off, the queued payment push is skipped rather than sent or failed, and
        // the message counts it separately.
        await using var host = await StartAsync(change: settings => settings.PushPayment = false);
        var order = await CreateOrderAsync(host);
        await AddItemAsync(host, order, QueueAction.StatusPush, "102");
        await AddItemAsync(host, order, QueueAction.PaymentPush);

        var answer = JObject.Parse(await PostAsync(host, "/Admin/BaseLinkerSettings/ManualRunTask"));

        // Processed counts both items, and sent, failed and skipped split them.
        Assert.Equal("Processed: 2, sent: 1, failed: 0, skipped: 1.", answer["message"]!.ToString());
        Assert.True(answer["success"]!.Value<bool>());
        Assert.Equal(new[] { QueueStatus.Done, QueueStatus.Skipped }, (await QueueAsync(host)).Select(item => item.Status));
        Assert.Equal(102, Api(host).Orders.Single().StatusId);
    }

    [Fact]
    public async Task Manual_run_without_the_licence_reports_the_refusal_and_sends_nothing()
    {
        // An unlicensed host refuses the run, sends nothing and leaves the item Pending for a
        // later run.
        await using var host = await StartAsync(licensed: false);
        var order = await CreateOrderAsync(host);
        await AddItemAsync(host, order, QueueAction.StatusPush, "102");

        var answer = JObject.Parse(await PostAsync(host, "/Admin/BaseLinkerSettings/ManualRunTask"));

        Assert.False(answer["success"]!.Value<bool>());
        Assert.Contains(LicenseServerStandIn.RefusalMessage, answer["message"]!.ToString());
        Assert.Empty(Api(host).Orders);
        Assert.Equal(QueueStatus.Pending, (await QueueAsync(host)).Single().Status);
    }

    [Fact]
    public async Task Push_now_requeues_failed_items_and_reports_success()
    {
        await using var host = await StartAsync();
        var order = await CreateOrderAsync(host);
        await AddItemAsync(host, order, QueueAction.StatusPush, "105");
        // The item is made to look exhausted: Failed, with its next attempt a day away.
        await FailFirstItemAsync(host);

        // PushNow requeues the order's failed item and sends it at once.
        var answer = JObject.Parse(await PostAsync(host, $"/Admin/BaseLinkerOrder/PushNow?orderId={order.Id}"));

        Assert.True(answer["success"]!.Value<bool>());
        Assert.Equal("The order has been sent to BaseLinker.", answer["message"]!.ToString());
        Assert.Equal(QueueStatus.Done, (await QueueAsync(host)).Single().Status);
        Assert.Equal(105, Api(host).Orders.Single().StatusId);
    }

    [Fact]
    public async Task Push_now_sends_no_status_older_than_one_sent_and_answers_for_its_own_order_only()
    {
        await using var host = await StartAsync();
        var order = await CreateOrderAsync(host);
        // 102 is queued before 105; the first is failed, and the queue run sends 105.
        await AddItemAsync(host, order, QueueAction.StatusPush, "102");
        await AddItemAsync(host, order, QueueAction.StatusPush, "105");
        await FailFirstItemAsync(host);
        await RunQueueAsync(host);

        // PushNow requeues the failed 102 but does not send it, because the newer 105 is already
        // in BaseLinker.
        var answer = JObject.Parse(await PostAsync(host, $"/Admin/BaseLinkerOrder/PushNow?orderId={order.Id}"));
        Assert.Contains("A newer status was already sent.", answer["message"]!.ToString());
        Assert.Equal(105, Api(host).Orders.Single().StatusId);

        // a backlog of a full batch of other orders' requests that fail is ahead of this order's push
        var other = await CreateOrderAsync(host);
        // Fills a whole batch with items queued ahead of other's item, for order ids that are not
        // in the shop.
        for (var id = 1000; id < 1000 + BaseLinkerDefaults.QueueBatchSize; id++)
            await AddItemAsync(host, new Order { Id = id, StoreId = 1 }, QueueAction.PaymentPush);
        await AddItemAsync(host, other, QueueAction.PaymentPush);

        answer = JObject.Parse(await PostAsync(host, $"/Admin/BaseLinkerOrder/PushNow?orderId={other.Id}"));
        // other's item lies past a full batch, so PushNow answers with success false and a busy
        // message instead of a result for another order.
        Assert.Equal((false, "The queue is busy; the order will be sent shortly."), (answer["success"]!.Value<bool>(), answer["message"]!.ToString()));
    }

    [Fact]
    public async Task An_api_error_is_retried_by_the_delays_until_the_attempt_limit_then_fails()
    {
        // MaxPushAttempts 3 bounds the retries checked below.
        await using var host = await StartAsync(change: settings => settings.MaxPushAttempts = 3);
        var order = await CreateOrderAsync(host);
        // Every attempt of this status push fails with an error that names 999.
        await AddItemAsync(host, order, QueueAction.StatusPush, "999");

        var delays = new List<double>();
        for (var run = 0; run < 3; run++)
        {
            var result = await RunQueueAsync(host);
            Assert.Equal((1, 0, 1), (result.Processed, result.Succeeded, result.Failed));
            Assert.Contains("999", Assert.Single(result.Errors));
            var item = (await QueueAsync(host)).Single();
            // Minutes until the next attempt, rounded, collected once per run.
            delays.Add(Math.Round((item.NextAttemptOnUtc - DateTime.UtcNow).TotalMinutes));
            // Attempts counts up with each run. After the third, which reaches MaxPushAttempts,
            // the item turns Failed instead of staying Pending.
            Assert.Equal((run + 1, run < 2 ? QueueStatus.Pending : QueueStatus.Failed), (item.Attempts, item.Status));
            Assert.Contains("999", item.LastError);
            await host.RunAsync(async services =>
            {
                // Moves the next attempt into the past so the following run picks the item up at
                // once.
                item.NextAttemptOnUtc = DateTime.UtcNow.AddSeconds(-1);
                await services.GetRequiredService<IBaseLinkerRecordService>().UpdateQueueItemAsync(item);
            });
        }

        // The first two retries wait 5 and then 10 minutes. The third delay is not checked,
        // because the item has failed by then.
        Assert.Equal(new double[] { 5, 10 }, delays.Take(2));
        // The BaseLinker order is created once, not again on each retry.
        Assert.Single(Api(host).Orders);
        // A Failed item is not processed again.
        Assert.Equal(0, (await RunQueueAsync(host)).Processed);
    }

    [Fact]
    public async Task A_request_that_cannot_be_sent_fails_at_once()
    {
        await using var host = await StartAsync();
        var order = await CreateOrderAsync(host);
        // The package push names a shipment id that has no shipment behind it.
        await AddItemAsync(host, order, QueueAction.PackagePush, shipmentId: 12345);

        var result = await RunQueueAsync(host);

        var item = (await QueueAsync(host)).Single();
        // Such an item fails on its first run with no attempt counted, and nothing reaches the
        // API.
        Assert.Equal((QueueStatus.Failed, 0, "Shipment does not exist."), (item.Status, item.Attempts, item.LastError));
        Assert.Equal(1, result.Failed);
        Assert.Empty(Api(host).Orders);
    }

    [Fact]
    public async Task An_order_BaseLinker_already_holds_is_found_by_getOrders_not_added_again()
    {
        await using var host = await StartAsync();
        var order = await CreateOrderAsync(host);
        await AddItemAsync(host, order, QueueAction.StatusPush, "102");
        await RunQueueAsync(host);
        await host.RunAsync(async services =>
        {
            var recordService = services.GetRequiredService<IBaseLinkerRecordService>();
            var link = await recordService.GetLinkByOrderIdAsync(order.Id);
            // Clearing the stored BaseLinker id makes the next push look the order up instead of
            // using the link.
            link.BaseLinkerOrderId = 0;
            await recordService.UpdateLinkAsync(link);
        });
        await AddItemAsync(host, order, QueueAction.StatusPush, "105");

        // The getOrders lookup finds the order made by the first run. It is updated to 105, no
        // second order is added, and the link gets the id back.
        await RunQueueAsync(host);

        var blOrder = Assert.Single(Api(host).Orders);
        Assert.Equal(105, blOrder.StatusId);
        Assert.Equal(blOrder.OrderId, await host.RunAsync(async services =>
            (await services.GetRequiredService<IBaseLinkerRecordService>().GetLinkByOrderIdAsync(order.Id)).BaseLinkerOrderId));
    }

    [Fact]
    public async Task A_rate_limit_stops_the_batch_and_reschedules_at_the_end_of_the_block()
    {
        // A token unique to this test, because the client keeps blocks per token and this block
        // must not reach other tests.
        var token = "limited-" + Guid.NewGuid();
        await using var host = await StartAsync(change: settings => settings.ApiToken = token);
        var order = await CreateOrderAsync(host);
        await AddItemAsync(host, order, QueueAction.StatusPush, "102");
        await AddItemAsync(host, order, QueueAction.PaymentPush);
        var blockedUntil = await host.RunAsync(async services =>
        {
            // A client over FakeApi trips the limit for this token and returns the block end,
            // which the queue's own client then sees for the same token.
            var client = Client(services, new FakeApi(() => LimitReply(10)));
            return (await Assert.ThrowsAsync<BaseLinkerApiException>(() => client.CallAsync<ApiEnvelope>(token, "getOrders", null))).BlockedUntilUtc;
        });

        var result = await RunQueueAsync(host);

        var items = await QueueAsync(host);
        // The first item is postponed, not failed: it is still Pending with no attempt counted,
        // and its next attempt is within a second of the block end.
        Assert.Equal((QueueStatus.Pending, 0), (items[0].Status, items[0].Attempts));
        Assert.InRange((items[0].NextAttemptOnUtc - blockedUntil!.Value).Duration().TotalSeconds, 0, 1);
        Assert.NotNull(items[0].LastError);
        // The second item is not tried in this batch, so it has no error and only one item counts
        // as processed.
        Assert.Null(items[1].LastError);
        Assert.Equal(1, result.Processed);
    }

    /// <summary>
    /// Builds the client by hand around the given handler, with the host's ZENDATRALogger and
    /// settings service.
    /// </summary>
    private static BaseLinkerApiClient Client(IServiceProvider services, HttpMessageHandler handler) =>
        new(new HttpClient(handler), services.GetRequiredService<ZENDATRALogger>(), services.GetRequiredService<ISettingService>());

    [Fact]
    public async Task Api_client_posts_the_envelope_and_turns_errors_into_exceptions()
    {
        await using var host = await TestHost.StartAsync();
        await host.RunAsync(async services =>
        {
            var token = Guid.NewGuid().ToString();
            var ok = new FakeApi(() => Reply(HttpStatusCode.OK, "{\"status\":\"SUCCESS\",\"order_id\":7}"));
            // A SUCCESS reply is read into the requested response type.
            Assert.Equal(7, (await Client(services, ok).CallAsync<AddOrderResponse>(token, "addOrder", new SetOrderStatusRequest { OrderId = 3, StatusId = 4 })).OrderId);
            // The token travels in the X-BLToken header. The form body holds method and, in
            // parameters, the request as URL-encoded JSON: {"order_id":3,"status_id":4}.
            Assert.Equal($"{token}|method=addOrder&parameters=%7B%22order_id%22%3A3%2C%22status_id%22%3A4%7D", ok.Bodies.Single());

            var error = await Assert.ThrowsAsync<BaseLinkerApiException>(() => Client(services, new FakeApi(() =>
                Reply(HttpStatusCode.OK, "{\"status\":\"ERROR\",\"error_code\":\"ERROR_BAD_TOKEN\",\"error_message\":\"Invalid user token\"}"))).CallAsync<ApiEnvelope>(token, "getOrders", null));
            // An ERROR status on HTTP 200 becomes an exception carrying BaseLinker's message and
            // code, not marked as a rate limit.
            Assert.Equal(("Invalid user token", "ERROR_BAD_TOKEN", false), (error.Message, error.ApiErrorCode, error.IsRateLimit));

            var http = await Assert.ThrowsAsync<BaseLinkerApiException>(() => Client(services, new FakeApi(() => Reply(HttpStatusCode.BadGateway, "<html>"))).CallAsync<ApiEnvelope>(token, "getOrders", null));
            // A non-success HTTP code throws with that code whatever the body holds, so even a
            // SUCCESS body on a 500 is an error.
            Assert.Equal(502, http.HttpStatusCode);
            var successOn500 = await Assert.ThrowsAsync<BaseLinkerApiException>(() => Client(services, new FakeApi(() =>
                Reply(HttpStatusCode.InternalServerError, "{\"status\":\"SUCCESS\"}"))).CallAsync<ApiEnvelope>(token, "getOrders", null));
            Assert.Equal(500, successOn500.HttpStatusCode);
            var busy = await Assert.ThrowsAsync<BaseLinkerApiException>(() => Client(services, new FakeApi(() => Reply(HttpStatusCode.TooManyRequests, ""))).CallAsync<ApiEnvelope>(token, "getOrders", null));
            // A 429 counts as a rate limit and blocks the token for about a minute, asserted as 55
            // to 60 seconds ahead.
            Assert.True(busy.IsRateLimit);
            Assert.InRange((busy.BlockedUntilUtc!.Value - DateTime.UtcNow).TotalSeconds, 55, 60);
        });
    }

    [Fact]
    public async Task Api_client_retries_a_timed_out_read_once_but_never_a_write()
    {
        await using var host = await TestHost.StartAsync();
        await host.RunAsync(async services =>
        {
            // Every request times out, and FakeApi still records each attempt before throwing.
            var api = new FakeApi(() => throw new TaskCanceledException());
            var client = Client(services, api);
            var token = Guid.NewGuid().ToString();

            // With the fourth argument true, the read getOrders is tried twice and then reported
            // as transient.
            Assert.True((await Assert.ThrowsAsync<BaseLinkerApiException>(() => client.CallAsync<ApiEnvelope>(token, "getOrders", null, true))).IsTransient);
            Assert.Equal(2, api.Bodies.Count);
            // addOrder without that argument is sent only once, so the count goes from 2 to 3.
            await Assert.ThrowsAsync<BaseLinkerApiException>(() => client.CallAsync<ApiEnvelope>(token, "addOrder", null));
            Assert.Equal(3, api.Bodies.Count);
        });
    }

    [Fact]
    public async Task Api_client_blocks_the_token_until_the_time_the_limit_error_names()
    {
        await using var host = await TestHost.StartAsync();
        await host.RunAsync(async services =>
        {
            var api = new FakeApi(() => LimitReply(10));
            var client = Client(services, api);
            var token = Guid.NewGuid().ToString();

            // The block end is parsed from the Warsaw time in the error message. LimitReply names
            // 10 minutes ahead, and the seconds lost to formatting and to the call leave 9 to 10.
            var limit = await Assert.ThrowsAsync<BaseLinkerApiException>(() => client.CallAsync<ApiEnvelope>(token, "getOrders", null, true));
            Assert.True(limit.IsRateLimit);
            Assert.InRange((limit.BlockedUntilUtc!.Value - DateTime.UtcNow).TotalMinutes, 9, 10);
            // The block is kept per token and can be read through the static GetBlockedUntilUtc.
            Assert.Equal(limit.BlockedUntilUtc, BaseLinkerApiClient.GetBlockedUntilUtc(token));

            // A second call during the block fails as a rate limit without sending a request, so
            // FakeApi holds only one body.
            Assert.True((await Assert.ThrowsAsync<BaseLinkerApiException>(() => client.CallAsync<ApiEnvelope>(token, "getOrders", null))).IsRateLimit);
            Assert.Single(api.Bodies);
        });
    }
}
