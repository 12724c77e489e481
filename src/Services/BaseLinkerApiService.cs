/*
 * Connects the store to the BaseLinker API through BaseLinkerApiClient. It reads order sources and
 * order statuses and caches them per API token, and it queues status, payment and package pushes
 * as records through the record service. ProcessQueueAsync walks the stores, skips any whose
 * settings are inactive and checks the licence once per run. It then runs each store's queue under
 * a lock named after that store. PushNowAsync makes an order's pending and failed items due again,
 * runs the queue for that store and gathers their errors. ProcessJobAsync sends one item: it
 * obtains the BaseLinker order ID, sends the action's request and saves what was sent on the order
 * link.
 */
using System.Diagnostics;
using System.Globalization;
using MelveVo.Plugin.Misc.BaseLinker.Api;
using MelveVo.Plugin.Misc.BaseLinker.Domain;
using MelveVo.Plugin.Misc.BaseLinker.Infrastructure.Cache;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.BaseLinker.Services;

/// <summary>
/// Implements <see cref="IBaseLinkerApiService"/>.
/// </summary>
public partial class BaseLinkerApiService : IBaseLinkerApiService
{
    private readonly BaseLinkerApiClient _apiClient;
    private readonly IAddressService _addressService;
    private readonly IBaseLinkerLogService _logService;
    private readonly IBaseLinkerOrderExportService _orderExportService;
    private readonly IBaseLinkerRecordService _recordService;
    private readonly ILocalizationService _localizationService;
    /// <summary>
    /// Supplies the named per-store lock in ProcessQueueAsync, so two runs for the same store do
    /// not overlap.
    /// </summary>
    private readonly ILocker _locker;
    private readonly IOrderService _orderService;
    private readonly ISettingService _settingService;
    private readonly IShipmentService _shipmentService;
    /// <summary>
    /// Holds the order sources and order status lists, keyed per token through the CacheKey helper.
    /// </summary>
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly IStoreService _storeService;
    /// <summary>
    /// Asked for the licence status and licence message by CheckLicenseAsync.
    /// </summary>
    private readonly TestDataPlugin _testDataPlugin;

    /// <summary>
    /// Implements API service.
    /// </summary>
    /// <param name="apiClient">API client.</param>
    /// <param name="addressService">Address service.</param>
    /// <param name="logService">Log service.</param>
    /// <param name="orderExportService">Order export service.</param>
    /// <param name="recordService">Record service.</param>
    /// <param name="localizationService">Localization service.</param>
    /// <param name="locker">Locker used by cron queue processing.</param>
    /// <param name="orderService">Order service.</param>
    /// <param name="settingService">Setting service.</param>
    /// <param name="shipmentService">Shipment service.</param>
    /// <param name="staticCacheManager">Static cache manager.</param>
    /// <param name="storeService">Store service.</param>
    public BaseLinkerApiService(BaseLinkerApiClient apiClient,
        IAddressService addressService,
        IBaseLinkerLogService logService,
        IBaseLinkerOrderExportService orderExportService,
        IBaseLinkerRecordService recordService,
        ILocalizationService localizationService,
        ILocker locker,
        IOrderService orderService,
        ISettingService settingService,
        IShipmentService shipmentService,
        IStaticCacheManager staticCacheManager,
        IStoreService storeService,
        TestDataPlugin testDataPlugin)
    {
        _apiClient = apiClient;
        _addressService = addressService;
        _logService = logService;
        _orderExportService = orderExportService;
        _recordService = recordService;
        _localizationService = localizationService;
        _locker = locker;
        _orderService = orderService;
        _settingService = settingService;
        _shipmentService = shipmentService;
        _staticCacheManager = staticCacheManager;
        _storeService = storeService;
        _testDataPlugin = testDataPlugin;
    }

    /// <summary>
    /// Error raised while processing a single queue item.
    /// </summary>
    private class QueueProcessingException : Exception
    {
        /// <summary>
        /// Carries only a message. ProcessJobAsync raises it when the item cannot be sent because
        /// of the order's own data: a missing order or shipment, a blank or already sent tracking
        /// number, an invalid status ID, or a newer status that was already sent.
        /// </summary>
        public QueueProcessingException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Adds an important internal note to the order for API IDs which could not be returned to the client.
    /// </summary>
    /// <param name="orderId">Order identifier.</param>
    /// <param name="note">Note content.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    private async Task AddApiLogLostNoteAsync(int orderId, string note)
    {
        // Any exception from inserting the note is swallowed, so the note never raises an error of
        // its own to the caller.
        try
        {
            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = orderId,
                Note = note,
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });
        }
        catch
        {
            // The note is only an additional reminder; failures are ignored.
        }
    }

    /// <summary>
    /// Prepares a cache key for the selected API token.
    /// </summary>
    /// <param name="cacheKey">Base cache key.</param>
    /// <param name="token">API token.</param>
    /// <returns>Cache key.</returns>
    private CacheKey CacheKey(CacheKey cacheKey, string token)
    {
        // The token passes through BaseLinkerApiClient.GetTokenHash before it becomes the key
        // parameter, so lists cached for one token are kept apart from another token's lists.
        var preparedCacheKey = _staticCacheManager.PrepareKeyForDefaultCache(cacheKey, BaseLinkerApiClient.GetTokenHash(token));
        // Every key built by this helper gets the same lifetime of
        // BaseLinkerDefaults.ApiListCacheMinutes, whatever the base key's own cache time was.
        preparedCacheKey.CacheTime = BaseLinkerDefaults.ApiListCacheMinutes;
        return preparedCacheKey;
    }

    /// <summary>
    /// Gets order sources from the API.
    /// </summary>
    /// <param name="token">API token.</param>
    /// <returns>Source names by source IDs.</returns>
    private async Task<Dictionary<int, string>> GetShopSourcesCoreAsync(string token)
    {
        var response = await _apiClient.CallAsync<GetOrderSourcesResponse>(token, BaseLinkerApiMethods.GetOrderSources, new EmptyRequest(), true);
        var shops = new Dictionary<int, string>();

        // Sources is grouped by source type, and only the "shop" group is read. A null response, a
        // missing group or a null group gives an empty dictionary.
        if (response?.Sources != null && response.Sources.TryGetValue("shop", out var orderSources) && orderSources != null)
        {
            foreach (var (sourceIdText, sourceName) in orderSources)
            {
                // Source IDs arrive as text and are parsed with the invariant culture. For example
                // "12" becomes 12, while "abc" is dropped without an error.
                if (int.TryParse(sourceIdText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var sourceId))
                {
                    // The indexer is used rather than Add, so IDs that parse to the same number,
                    // such as "7" and "07", do not throw. The last one read wins.
                    shops[sourceId] = sourceName;
                }
            }
        }

        return shops;
    }

    /// <summary>
    /// Checks whether the internal test license allows queue usage.
    /// </summary>
    /// <returns>Error message; null when usage is allowed.</returns>
    public virtual async Task<string> CheckLicenseAsync()
    {
        var licenseStatus = await _testDataPlugin.GetLicenseStatusAsync();

        // Only Expired and TrialExpired block usage. Every other status returns null.
        if (licenseStatus is LicenseStatus.Expired or LicenseStatus.TrialExpired)
        {
            var licenseMessage = await _testDataPlugin.GetMessageAboutLicenceAsync();

            // If the plugin's own message is blank, a fixed English text is used instead.
            return string.IsNullOrWhiteSpace(licenseMessage)
                ? "Your test period for the BaseLinker plugin has expired. Posting and returning statuses will not work until a licence is entered."
                : licenseMessage;
        }

        return null;
    }

    /// <summary>
    /// Determines whether the queue may be executed for the settings.
    /// </summary>
    /// <param name="settings">Plugin settings.</param>
    /// <returns>Active status.</returns>
    public virtual bool IsApiActive(BaseLinkerSettings settings)
    {
        // All three conditions are required: Enabled, ApiEnabled and a non-blank token. Null
        // settings give false through the property pattern.
        return settings is { Enabled: true, ApiEnabled: true } && !string.IsNullOrWhiteSpace(settings.ApiToken);
    }

    /// <summary>
    /// Tests the BaseLinker API connection.
    /// </summary>
    /// <param name="settings">Plugin settings.</param>
    /// <param name="storeId">Store identifier.</param>
    /// <returns>Available order sources.</returns>
    public virtual async Task<(IDictionary<int, string> Sources, string Error)> TestConnectionAsync(BaseLinkerSettings settings, int storeId)
    {
        // The elapsed time is read when logging, so the recorded duration includes the API call,
        // the parsing and, on success, the cache write.
        var stopwatch = Stopwatch.StartNew();

        try
        {
            // Unlike GetShopSourcesAsync, this always calls the API and never reads the cache.
            var shops = await GetShopSourcesCoreAsync(settings.ApiToken);
            // The fresh list replaces any cached one, so a later GetShopSourcesAsync for this
            // token sees the tested result.
            await _staticCacheManager.SetAsync(CacheKey(BaseLinkerCacheKeys.OrderSourcesCacheKey, settings.ApiToken), shops);
            await _logService.LogAsync(settings, storeId, BaseLinkerLogType.ApiCall, BaseLinkerLogLevel.Success, "getOrderSources", $"Connection successful. Sources: {shops.Count}.", JsonConvert.SerializeObject(shops, Formatting.Indented), durationMs: (int)stopwatch.ElapsedMilliseconds);

            return (shops, null);
        }
        catch (Exception exception)
        {
            // No exception escapes. The failure is logged, and the caller gets an empty dictionary
            // together with the exception message.
            await _logService.LogAsync(settings, storeId, BaseLinkerLogType.ApiCall, BaseLinkerLogLevel.Error, "getOrderSources", "Connection error: " + exception.Message, durationMs: (int)stopwatch.ElapsedMilliseconds);

            return (new Dictionary<int, string>(), exception.Message);
        }
    }

    /// <summary>
    /// Gets order sources.
    /// </summary>
    /// <param name="settings">Plugin settings.</param>
    /// <returns>Available order sources.</returns>
    public virtual async Task<(IDictionary<int, string> Sources, string Error)> GetShopSourcesAsync(BaseLinkerSettings settings)
    {
        // A null settings object or a blank token gives an empty result with no error and no API
        // call.
        if (string.IsNullOrWhiteSpace(settings?.ApiToken))
            return (new Dictionary<int, string>(), null);

        var cacheKey = CacheKey(BaseLinkerCacheKeys.OrderSourcesCacheKey, settings.ApiToken);
        // Null is the miss marker. An empty dictionary that was cached earlier counts as a hit and
        // is returned without calling the API.
        var cachedShops = await _staticCacheManager.GetAsync(cacheKey, (Dictionary<int, string>)null);
        if (cachedShops != null)
            return (cachedShops, null);

        try
        {
            var shops = await GetShopSourcesCoreAsync(settings.ApiToken);
            // Only a successful result is cached. After a failure nothing is stored, so the next
            // call tries the API again.
            await _staticCacheManager.SetAsync(cacheKey, shops);

            return (shops, null);
        }
        catch (Exception exception)
        {
            return (new Dictionary<int, string>(), exception.Message);
        }
    }

    /// <summary>
    /// Gets order statuses from the API.
    /// </summary>
    /// <param name="settings">Plugin settings.</param>
    /// <returns>Available order statuses.</returns>
    public virtual async Task<(IList<ApiOrderStatus> Statuses, string Error)> GetOrderStatusesAsync(BaseLinkerSettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings?.ApiToken))
            return (new List<ApiOrderStatus>(), null);

        var cacheKey = CacheKey(BaseLinkerCacheKeys.OrderStatusesCacheKey, settings.ApiToken);
        var cachedStatuses = await _staticCacheManager.GetAsync(cacheKey, (List<ApiOrderStatus>)null);
        if (cachedStatuses != null)
            return (cachedStatuses, null);

        try
        {
            // Calls getOrderStatusList with an empty request.
            var response = await _apiClient.CallAsync<OrderStatusListResponse>(settings.ApiToken, BaseLinkerApiMethods.GetOrderStatusList, new EmptyRequest(), true);
            // A null response or a null list is stored as an empty list. It then counts as a cache
            // hit until the entry expires.
            var statuses = response?.Statuses ?? new List<ApiOrderStatus>();
            await _staticCacheManager.SetAsync(cacheKey, statuses);

            return (statuses, null);
        }
        catch (Exception exception)
        {
            return (new List<ApiOrderStatus>(), exception.Message);
        }
    }

    /// <summary>
    /// Clears API reference cache.
    /// </summary>
    public virtual async Task ClearCacheAsync()
    {
        // Removes every entry whose key starts with BaseLinkerCacheKeys.Prefix, for all tokens at
        // once, not just the current one.
        await _staticCacheManager.RemoveByPrefixAsync(BaseLinkerCacheKeys.Prefix);
    }

    /// <summary>
    /// Gets the mapped BaseLinker status ID for a nopCommerce order status.
    /// </summary>
    public virtual int GetMappedStatusId(BaseLinkerSettings settings, OrderStatus status)
    {
        // Only four order statuses are mapped. Any other status gives 0, and so does a status
        // whose setting was never filled in. QueueStatusPushAsync treats 0 as nothing to send.
        return status switch
        {
            OrderStatus.Pending => settings.StatusIdPending,
            OrderStatus.Processing => settings.StatusIdProcessing,
            OrderStatus.Complete => settings.StatusIdComplete,
            OrderStatus.Cancelled => settings.StatusIdCancelled,
            _ => 0
        };
    }

    /// <summary>
    /// Queues the status push request.
    /// </summary>
    public virtual async Task QueueStatusPushAsync(Order order, int baseLinkerStatusId)
    {
        // A null order or a non-positive status ID returns without queueing, so an unmapped status
        // from GetMappedStatusId is dropped here.
        if (order == null || baseLinkerStatusId <= 0)
            return;

        // The status ID is stored as invariant-culture text, and ProcessJobAsync parses it back
        // from the payload.
        await _recordService.QueueAsync(order.StoreId, order.Id, QueueAction.StatusPush, payload: baseLinkerStatusId.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Queues the payment push request.
    /// </summary>
    public virtual async Task QueuePaymentPushAsync(Order order)
    {
        if (order == null)
            return;

        await _recordService.QueueAsync(order.StoreId, order.Id, QueueAction.PaymentPush);
    }

    /// <summary>
    /// Queues the package push request.
    /// </summary>
    public virtual async Task QueuePackagePushAsync(Order order, Nop.Core.Domain.Shipping.Shipment shipment)
    {
        if (order == null || shipment == null)
            return;

        // Only the shipment ID is queued. ProcessJobAsync reloads the shipment and reads its
        // tracking number when the item is sent.
        await _recordService.QueueAsync(order.StoreId, order.Id, QueueAction.PackagePush, shipmentId: shipment.Id);
    }

    /// <summary>
    /// Processes the request queue for one store or all stores.
    /// </summary>
    /// <param name="storeId">Optional store ID.</param>
    /// <param name="waitForRun">Wait for per-store lock.</param>
    /// <returns>Processing result.</returns>
    public virtual async Task<BaseLinkerRunResult> ProcessQueueAsync(int? storeId = null, bool waitForRun = false)
    {
        var result = new BaseLinkerRunResult();
        // An unknown store ID filters out the null lookup result. The loop then never runs, and
        // the result comes back empty.
        var stores = storeId.HasValue
            ? new[] { await _storeService.GetStoreByIdAsync(storeId.Value) }.Where(store => store != null).ToList()
            : (await _storeService.GetAllStoresAsync()).ToList();

        // The licence is checked lazily, at most once per run, and only when the first active
        // store is reached. If no store is active, no licence call is made.
        string licenseMessage = null;
        var licenseChecked = false;

        foreach (var store in stores)
        {
            var settings = await _settingService.LoadSettingAsync<BaseLinkerSettings>(store.Id);

            if (!IsApiActive(settings))
                continue;

            if (!licenseChecked)
            {
                licenseMessage = await CheckLicenseAsync();
                licenseChecked = true;

                if (licenseMessage != null)
                {
                    // The licence error is added and logged once, against the first active store's
                    // settings.
                    result.Errors.Add(licenseMessage);
                    await _logService.LogAsync(settings, store.Id, BaseLinkerLogType.ApiPush, BaseLinkerLogLevel.Error, "Queue", licenseMessage);
                }
            }

            // A licence failure stops the whole run, so later stores are not processed either.
            if (licenseMessage != null)
                break;

            var taken = false;
            // With waitForRun the lock is tried up to 15 times with a one-second pause after each
            // failed attempt, the last one included. Without it, only one attempt is made.
            var maxAttempts = waitForRun ? 15 : 1;
            for (var attempt = 1; attempt <= maxAttempts && !taken; attempt++)
            {
                // The lock name includes the store ID, so different stores can be processed at the
                // same time. A false return means the lock was held and the action did not run.
                taken = await _locker.PerformActionWithLockAsync($"Nop.Queue.Store.{store.Id}", BaseLinkerDefaults.QueueLockTime, async () =>
                {
                    await ProcessStoreQueueAsync(store, settings, result);
                });

                if (!taken && waitForRun)
                    await Task.Delay(1000);
            }

            // IsBusy is set when any store's lock could not be taken. The remaining stores are
            // still processed.
            if (!taken)
                result.IsBusy = true;
        }

        return result;
    }

    /// <summary>
    /// Posts the order now.
    /// </summary>
    /// <param name="order">Order.</param>
    /// <returns>True when all pending queue requests were processed successfully, with the message to show.</returns>
    public virtual async Task<(bool Success, string Message)> PushNowAsync(Order order)
    {
        // A null order throws ArgumentNullException rather than returning a failure tuple.
        ArgumentNullException.ThrowIfNull(order);

        // The licence is checked before the settings, so an expired licence is reported even when
        // the API is disabled.
        var licenseMessage = await CheckLicenseAsync();
        if (licenseMessage != null)
            return (false, licenseMessage);

        var settings = await _settingService.LoadSettingAsync<BaseLinkerSettings>(order.StoreId);
        if (!IsApiActive(settings))
            return (false, await _localizationService.GetResourceAsync(BaseLinkerLocalization.APIIsDisabled));

        var orderQueueItems = await _recordService.GetQueueItemsByOrderIdAsync(order.Id);

        // Only Pending and Failed items are taken. Items in any other status are left as they are.
        var items = orderQueueItems
            .Where(item => item.Status == QueueStatus.Pending || item.Status == QueueStatus.Failed)
            .ToList();

        // With nothing left to send, this reports success using the OrderAlreadyQueued message.
        if (!items.Any())
            return (true, await _localizationService.GetResourceAsync(BaseLinkerLocalization.OrderAlreadyQueued));

        foreach (var item in items)
        {
            // Failed items go back to Pending with their attempt count and processed time cleared,
            // so they are retried from the start. Pending items keep their attempt count.
            if (item.Status == QueueStatus.Failed)
            {
                item.Status = QueueStatus.Pending;
                item.Attempts = 0;
                item.ProcessedOnUtc = null;
            }

            // Each selected item has its last error cleared and its next attempt set to now. It is
            // saved before the queue run starts.
            item.LastError = null;
            item.NextAttemptOnUtc = DateTime.UtcNow;
            await _recordService.UpdateQueueItemAsync(item);
        }

        // Runs only this order's store and waits for its lock, up to the 15 attempts set in
        // ProcessQueueAsync.
        var result = await ProcessQueueAsync(order.StoreId, true);

        // Items are reloaded after the run and kept only if they were selected above. Items queued
        // for the order during the run are ignored.
        var processedItems = (await _recordService.GetQueueItemsByOrderIdAsync(order.Id))
            .Where(item => items.Any(original => original.Id == item.Id))
            .ToList();

        // Collects the last errors of items that are still pending or failed, plus run errors
        // starting with this order's prefix. For order 42 that prefix is "Order 42,". Distinct
        // drops repeated texts.
        var errors = processedItems
            .Where(item => (item.Status == QueueStatus.Pending || item.Status == QueueStatus.Failed) && !string.IsNullOrEmpty(item.LastError))
            .Select(item => item.LastError)
            .Concat(result.Errors.Where(error => error.StartsWith($"Order {order.Id},", StringComparison.Ordinal)))
            .Distinct()
            .ToList();

        if (errors.Any())
        {
            // The APIPosting resource is used as a format string, with all errors joined by spaces
            // as its first argument.
            return (false, string.Format(
                await _localizationService.GetResourceAsync(BaseLinkerLocalization.APIPosting),
                string.Join(" ", errors)));
        }

        // An item still pending without an error was not reached by the run, for example because
        // the lock could not be taken. This is reported as busy rather than as success.
        if (processedItems.Any(item => item.Status == QueueStatus.Pending))
            return (false, await _localizationService.GetResourceAsync(BaseLinkerLocalization.QueueRunBusy));

        return (true, await _localizationService.GetResourceAsync(BaseLinkerLocalization.APIPostSuccess));
    }

    /// <summary>
    /// Processes one queue item.
    /// </summary>
    /// <param name="item">Queue item.</param>
    /// <param name="settings">Plugin settings.</param>
    /// <returns>Success message and request payload.</returns>
    private async Task<(string Message, string Payload)> ProcessJobAsync(BaseLinkerQueueItem item, BaseLinkerSettings settings)
    {
        var order = await _orderService.GetOrderByIdAsync(item.OrderId);

        // A deleted order is treated the same as a missing one.
        if (order == null || order.Deleted)
            throw new QueueProcessingException("Order does not exist.");

        // The link may still be null here when the order has not been exported before.
        var link = await _recordService.GetLinkByOrderIdAsync(order.Id);

        var shipment = default(Nop.Core.Domain.Shipping.Shipment);
        var trackingNumber = string.Empty;

        // Package checks come before any API call, so a missing shipment or tracking number stops
        // the item before the order is sent.
        if (item.Action == QueueAction.PackagePush)
        {
            shipment = await _shipmentService.GetShipmentByIdAsync(item.ShipmentId);
            if (shipment == null)
                throw new QueueProcessingException("Shipment does not exist.");

            trackingNumber = shipment.TrackingNumber?.Trim() ?? string.Empty;

            if (string.IsNullOrEmpty(trackingNumber))
                throw new QueueProcessingException("Cannot send package because tracking number is missing.");

            // A tracking number already recorded on the link is refused, so the same package is
            // not sent twice.
            if (_recordService.HasTrackingNumber(link, trackingNumber))
                throw new QueueProcessingException($"Tracking number \"{trackingNumber}\" has already been sent.");
        }

        // Every action first obtains the BaseLinker order ID through
        // CreateOrderWithBaseLinkerOrderIdAsync, which is given the current link.
        var baseLinkerOrderId = await CreateOrderWithBaseLinkerOrderIdAsync(settings, order, link);
        // A non-positive ID raises NopException, not QueueProcessingException.
        if (baseLinkerOrderId <= 0)
            throw new NopException("The addOrder method returned no BaseLinker order ID even though the order queue request was successful.");

        // The link is fetched again after the order call, which may have created it.
        // GetOrCreateLinkAsync guarantees a non-null link for the updates below.
        link = await _recordService.GetOrCreateLinkAsync(order.Id, order.StoreId, OrderLinkDirection.Exported);

        // One timestamp is shared by the pushed-on fields and by the fallback payment and pickup
        // dates.
        var now = DateTime.UtcNow;
        string message;
        object requestPayload;

        switch (item.Action)
        {
            case QueueAction.StatusPush:
                // A null or unparsable payload becomes 0 and is rejected just below.
                var statusId = ConnectorRequest.ParseInt(item.Payload).GetValueOrDefault();
                if (statusId <= 0)
                    throw new QueueProcessingException("Invalid BaseLinker status ID.");
                // If a status push queued later, with a higher ID, is already Done, this older one
                // is refused. For example, with item 10 carrying status 5 and item 12 carrying
                // status 7 already done, item 10 throws instead of overwriting status 7.
                if ((await _recordService.GetQueueItemsByOrderIdAsync(order.Id)).Any(other => other.Action == QueueAction.StatusPush && other.Id > item.Id && other.Status == QueueStatus.Done))
                    throw new QueueProcessingException("A newer status was already sent.");

                var request = new SetOrderStatusRequest { OrderId = baseLinkerOrderId, StatusId = statusId };
                requestPayload = request;
                await _apiClient.CallAsync<ApiEnvelope>(settings.ApiToken, BaseLinkerApiMethods.SetOrderStatus, request);
                // The link is only updated after the API call returns. If the call throws, the
                // method exits before the link is saved.
                link.LastPushedStatusId = statusId;
                link.LastPushedOnUtc = now;
                message = $"Status {statusId} was sent for BaseLinker order {baseLinkerOrderId}";
                break;

            case QueueAction.PaymentPush:
                // Only the currency rate is used here, to convert the order total into the export
                // currency.
                var (currencyRate, _) = await _orderExportService.GetExportCurrencyAsync(order, settings);
                var paymentMethodName = await _orderExportService.GetPaymentMethodNameAsync(order.PaymentMethodSystemName, order.CustomerLanguageId);
                // The capture transaction ID is preferred. The authorization ID is used only when
                // the capture ID is blank.
                var paymentId = !string.IsNullOrWhiteSpace(order.CaptureTransactionId)
                    ? order.CaptureTransactionId
                    : order.AuthorizationTransactionId;

                var paymentRequest = new SetOrderPaymentRequest
                {
                    OrderId = baseLinkerOrderId,
                    PaymentDate = BaseLinkerOrderExportService.ToUnixTime(order.PaidDateUtc ?? now),
                    PaymentDone = Math.Round(order.OrderTotal * currencyRate, 2),
                    PaymentComment = CommonHelper.EnsureMaximumLength(paymentMethodName, BaseLinkerDefaults.MaxPaymentCommentLength),
                    ExternalPaymentId = string.IsNullOrWhiteSpace(paymentId) ? null : CommonHelper.EnsureMaximumLength(paymentId.Trim(), 30)
                };
                requestPayload = paymentRequest;
                await _apiClient.CallAsync<ApiEnvelope>(settings.ApiToken, BaseLinkerApiMethods.SetOrderPayment, paymentRequest);
                link.PaymentPushedOnUtc = now;
                // The amount is formatted with the invariant culture, so the message always uses a
                // decimal point.
                message = $"Payment {paymentRequest.PaymentDone.ToString(CultureInfo.InvariantCulture)} was sent for BaseLinker order {baseLinkerOrderId}";
                break;

            // Every action other than a status or payment push is handled as a package push. Only
            // the PackagePush branch above fills in trackingNumber and shipment.
            default:
                // The configured default courier code wins over the order's shipping method. If
                // both are blank, an empty code is sent.
                var courierCode = !string.IsNullOrWhiteSpace(settings.DefaultCourierCode)
                    ? settings.DefaultCourierCode.Trim()
                    : order.ShippingMethod?.Trim() ?? string.Empty;

                var packageRequest = new CreatePackageManualRequest
                {
                    OrderId = baseLinkerOrderId,
                    CourierCode = CommonHelper.EnsureMaximumLength(courierCode, BaseLinkerDefaults.MaxCourierCodeLength),
                    PackageNumber = CommonHelper.EnsureMaximumLength(trackingNumber, BaseLinkerDefaults.MaxPackageNumberLength),
                    PickupDate = BaseLinkerOrderExportService.ToUnixTime(shipment?.ShippedDateUtc ?? now)
                };
                requestPayload = packageRequest;
                var packageResponse = await _apiClient.CallAsync<CreatePackageManualResponse>(settings.ApiToken, BaseLinkerApiMethods.CreatePackageManual, packageRequest);
                // Recording the tracking number on the link is what lets the HasTrackingNumber
                // check above refuse a repeat.
                _recordService.AddTrackingNumber(link, trackingNumber);

                // The package ID is added to the message only when the response holds a positive
                // one.
                message = $"Tracking number {trackingNumber} ({courierCode}) was sent for BaseLinker order {baseLinkerOrderId}"
                    + (packageResponse?.PackageId > 0 ? $", package ID {packageResponse.PackageId}" : string.Empty);
                break;
        }

        // The link is saved once, after the action's API call has returned.
        await _recordService.UpdateLinkAsync(link);

        // Returns the success message and the request sent, serialized as indented JSON.
        return (message, JsonConvert.SerializeObject(requestPayload, Formatting.Indented));
    }
}
