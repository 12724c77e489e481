/*
 * Receives connector calls from BaseLinker, finds the store by its communication password, checks
 * the action against the methods that store's settings enable, and hands it to the catalog, order
 * export, order update or order import service. Hosts that send wrong passwords are tracked per IP
 * in static, process-wide counters, which block them after too many failures and limit how often
 * warnings about them are logged. LogCallAsync records executed calls, skipping successful reads
 * unless read logging is on, and RememberCall keeps the last action per store. RunSelfTestAsync
 * drives ExecuteAsync with side-effect-free requests, posts to the store's own connector URL and
 * tests the outbound API, logging the run as one entry.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Misc.BaseLinker.Api;
using MelveVo.Plugin.Misc.BaseLinker.Domain;
using MelveVo.Plugin.Misc.BaseLinker.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain;
using Nop.Core.Domain.Stores;
using Nop.Core.Http;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.BaseLinker.Services;

/// <summary>
/// Central connector dispatcher: authentication, supported-method list (plugin
/// configuration), security counters, structured call log and the self-test.
/// </summary>
public class BaseLinkerConnectorService : IBaseLinkerConnectorService
{
    #region Supported actions

    private const string FileVersion = "FileVersion";
    private const string SupportedMethods = "SupportedMethods";
    private const string ProductsCategories = "ProductsCategories";
    private const string ProductsList = "ProductsList";
    private const string ProductsData = "ProductsData";
    private const string ProductsPrices = "ProductsPrices";
    private const string ProductsQuantity = "ProductsQuantity";
    private const string ProductsQuantityUpdate = "ProductsQuantityUpdate";
    private const string ProductsPriceUpdate = "ProductsPriceUpdate";
    private const string OrdersGet = "OrdersGet";
    private const string OrderUpdate = "OrderUpdate";
    private const string OrderAdd = "OrderAdd";
    private const string StatusesList = "StatusesList";
    private const string DeliveryMethodsList = "DeliveryMethodsList";
    private const string PaymentMethodsList = "PaymentMethodsList";

    /// <summary>
    /// Canonical spelling of each action. Normalize maps incoming names onto these entries
    /// case-insensitively, so any name not listed here normalizes to null.
    /// </summary>
    private static readonly string[] Actions =
    [
        FileVersion,
        SupportedMethods,
        ProductsCategories,
        ProductsList,
        ProductsData,
        ProductsPrices,
        ProductsQuantity,
        ProductsQuantityUpdate,
        ProductsPriceUpdate,
        OrdersGet,
        OrderUpdate,
        OrderAdd,
        StatusesList,
        DeliveryMethodsList,
        PaymentMethodsList
    ];

    /// <summary>
    /// Actions that change store data. IsWriteAction checks against this list, and LogCallAsync
    /// logs calls to these even when they succeed.
    /// </summary>
    private static readonly string[] WriteActions =
    [
        ProductsQuantityUpdate,
        ProductsPriceUpdate,
        OrderUpdate,
        OrderAdd
    ];

    #endregion

    #region State

    /// <summary>
    /// Failed-login counters keyed by client IP. Being static, they are shared by every store and
    /// every instance of the service in the process, and they are lost on restart. Each counter's
    /// fields are touched only under its own Lock.
    /// </summary>
    private static readonly ConcurrentDictionary<string, AttemptCounter> Attempts = new();
    /// <summary>
    /// Time of the last security log entry per IP. RegisterFailureAsync uses it to write at most
    /// one entry per IP every 10 minutes.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> NotifiedIps = new();
    /// <summary>
    /// Most recent call per store id, written by RememberCall and read by GetLastCall. Each call
    /// overwrites the previous one for that store.
    /// </summary>
    private static readonly ConcurrentDictionary<int, (DateTime At, string Action)> LastCalls = new();
    /// <summary>
    /// Time of the last warning sent to the nopCommerce logger. MinValue makes the first failure
    /// qualify.
    /// </summary>
    private static DateTime _lastSecurityAlert = DateTime.MinValue;

    private readonly IBaseLinkerApiService _apiService;
    private readonly IBaseLinkerCatalogService _catalogService;
    private readonly IBaseLinkerLogService _logService;
    private readonly IBaseLinkerOrderExportService _orderExportService;
    private readonly IBaseLinkerOrderImportService _orderImportService;
    private readonly IBaseLinkerOrderUpdateService _orderUpdateService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILocalizationService _localizationService;
    private readonly ILogger _logger;
    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;
    private readonly IStoreService _storeService;

    #endregion

    #region Constructor

    public BaseLinkerConnectorService(IBaseLinkerApiService apiService,
        IBaseLinkerCatalogService catalogService,
        IBaseLinkerLogService logService,
        IBaseLinkerOrderExportService orderExportService,
        IBaseLinkerOrderImportService orderImportService,
        IBaseLinkerOrderUpdateService orderUpdateService,
        IHttpClientFactory httpClientFactory,
        ILocalizationService localizationService,
        ILogger logger,
        ISettingService settingService,
        IStoreContext storeContext,
        IStoreService storeService)
    {
        _apiService = apiService;
        _catalogService = catalogService;
        _logService = logService;
        _orderExportService = orderExportService;
        _orderImportService = orderImportService;
        _orderUpdateService = orderUpdateService;
        _httpClientFactory = httpClientFactory;
        _localizationService = localizationService;
        _logger = logger;
        _settingService = settingService;
        _storeContext = storeContext;
        _storeService = storeService;
    }

    #endregion

    #region Authentication

    /// <summary>
    /// Trims, then hashes the UTF-8 bytes with SHA-256, so both sides of a comparison have the same
    /// 32-byte length that FixedTimeEquals expects. Null hashes like an empty string, and
    /// surrounding whitespace is ignored on both sides.
    /// </summary>
    private static byte[] Hash(string value)
    {
        return SHA256.HashData(Encoding.UTF8.GetBytes(value?.Trim() ?? string.Empty));
    }

    /// <summary>
    /// Finds the store whose communication password matches the received value. When the
    /// password identifies more than one store, the current store wins; otherwise the
    /// first match is used.
    /// </summary>
    public virtual async Task<(Store Store, BaseLinkerSettings Settings)> AuthenticateAsync(string password)
    {
        // Blank input is rejected before any store is loaded. Together with the non-empty check on
        // the stored password, an empty value can never authenticate.
        if (string.IsNullOrWhiteSpace(password))
            return (null, null);

        var received = Hash(password);
        var candidates = new List<(Store Store, BaseLinkerSettings Settings)>();
        // Every store is checked rather than stopping at the first match, so all stores sharing
        // the same password become candidates.
        foreach (var store in await _storeService.GetAllStoresAsync())
        {
            var settings = await _settingService.LoadSettingAsync<BaseLinkerSettings>(store.Id);
            // Stores without a password are skipped. The fixed-time comparison takes the same time
            // however many leading bytes of the two hashes agree.
            if (!string.IsNullOrWhiteSpace(settings.CommunicationPassword) &&
                CryptographicOperations.FixedTimeEquals(received, Hash(settings.CommunicationPassword)))
                candidates.Add((store, settings));
        }

        if (!candidates.Any())
            return (null, null);

        if (candidates.Count == 1)
            return candidates[0];

        // Tie-break when several stores share the password: the store resolved for the current
        // request wins. If that store is not a candidate, or is null, FirstOrDefault returns a
        // default tuple whose Store is null, and the first candidate in GetAllStoresAsync order is
        // used.
        var currentStore = await _storeContext.GetCurrentStoreAsync();
        var match = candidates.FirstOrDefault(candidate => candidate.Store.Id == currentStore?.Id);

        return match.Store != null ? match : candidates[0];
    }

    /// <summary>
    /// Validates the plugin license. Returns an error message or null when the license is valid.
    /// </summary>
    public virtual async Task<string> CheckLicenseAsync()
    {
        return await _apiService.CheckLicenseAsync();
    }

    #endregion

    #region Supported methods

    /// <summary>
    /// Builds the advertised list from settings in a fixed order. ExecuteAsync uses this same list
    /// as its permission check, so turning a setting off both hides and blocks its actions.
    /// Example: with OfferCatalog on and every other switch off, the list is FileVersion,
    /// SupportedMethods, ProductsCategories, StatusesList, ProductsList, ProductsData,
    /// ProductsPrices, ProductsQuantity.
    /// </summary>
    public virtual IList<string> GetSupportedMethods(BaseLinkerSettings settings)
    {
        var methods = new List<string> { FileVersion, SupportedMethods };

        if (settings.OfferCatalog)
            methods.Add(ProductsCategories);

        // getOrdersStatusList is advertised on its own: it is needed both to publish the
        // notification statuses and to run the self-test, even with status-update sync off
        methods.Add(StatusesList);

        if (settings.OfferCatalog)
            methods.AddRange([
                ProductsList,
                ProductsData,
                ProductsPrices,
                ProductsQuantity
            ]);

        if (settings.AllowQuantityUpdate)
            methods.Add(ProductsQuantityUpdate);

        if (settings.AllowPriceUpdate)
            methods.Add(ProductsPriceUpdate);

        if (settings.OfferOrders)
            methods.AddRange([
                OrdersGet,
                DeliveryMethodsList,
                PaymentMethodsList,
                OrderUpdate
            ]);

        // The three incoming-update switches share one advertised entry; any one of them being on
        // is enough to add it.
        if (settings.ApplyStatusUpdates || settings.ApplyPaidUpdates || settings.ApplyTrackingNumbers)
            methods.Add("OrdersAgentUpdate");

        if (settings.AllowOrderAdd)
            methods.Add(OrderAdd);

        return methods;
    }

    /// <summary>
    /// Trims and compares case-insensitively, so " orderadd " counts as a write. A null action
    /// never matches.
    /// </summary>
    public virtual bool IsWriteAction(string action)
    {
        return WriteActions.Contains(action?.Trim(), StringComparer.OrdinalIgnoreCase);
    }

    #endregion

    #region Execution

    /// <summary>
    /// Runs an action once BaseLinker has authenticated.
    /// </summary>
    public virtual async Task<ConnectorResult> ExecuteAsync(Store store, BaseLinkerSettings settings, ConnectorRequest request)
    {
        // A missing action and an unknown or disabled action are reported with different error
        // codes.
        if (string.IsNullOrWhiteSpace(request.Action))
            throw new ConnectorException(BaseLinkerDefaults.ErrorNoAction, "No action specified (action).");

        // From here on, action holds the canonical spelling from Actions, which lets the switch
        // below match the constants exactly.
        var action = Normalize(request.Action);

        // An unknown name (null after Normalize) and a known but disabled one produce the same
        // error and message.
        if (action == null || !GetSupportedMethods(settings).Contains(action))
            throw new ConnectorException(BaseLinkerDefaults.ErrorUnsupportedAction, $"Action {request.Action} is disabled or unknown.");

        switch (action)
        {
            case FileVersion:
                var fileVersion = new ConnectorFileVersion
                {
                    Platform = BaseLinkerDefaults.ConnectorPlatform,
                    Version = BaseLinkerDefaults.ConnectorVersion,
                    Standard = BaseLinkerDefaults.ConnectorStandard
                };
                // Count is 1 because the response is a single version object.
                return new ConnectorResult
                {
                    Response = fileVersion,
                    Count = 1,
                    Summary = $"{fileVersion.Platform} {fileVersion.Version}, connector protocol {fileVersion.Standard}"
                };

            case SupportedMethods:
                // Returns the same list the permission check just used, so the response matches
                // the current settings.
                var methods = GetSupportedMethods(settings);
                return new ConnectorResult
                {
                    Response = methods,
                    Count = methods.Count,
                    Summary = "Methods: " + string.Join(", ", methods)
                };

            case ProductsCategories:
                return await _catalogService.ProductsCategoriesAsync(store, settings);

            case ProductsList:
                return await _catalogService.ProductsListAsync(store, settings, request);

            case ProductsData:
                return await _catalogService.ProductsDataAsync(store, settings, request);

            case ProductsPrices:
                return await _catalogService.ProductsPricesAsync(store, settings, request);

            case ProductsQuantity:
                return await _catalogService.ProductsQuantityAsync(store, settings, request);

            case ProductsQuantityUpdate:
                return await _catalogService.ProductsQuantityUpdateAsync(store, settings, request);

            case ProductsPriceUpdate:
                return await _catalogService.ProductsPriceUpdateAsync(store, settings, request);

            case OrdersGet:
                return await _orderExportService.OrdersGetAsync(store, settings, request);

            case StatusesList:
                return await _orderExportService.StatusesListAsync(store, settings);

            case DeliveryMethodsList:
                return await _orderExportService.DeliveryMethodsListAsync(store, settings);

            case PaymentMethodsList:
                return await _orderExportService.PaymentMethodsListAsync(store, settings);

            case OrderUpdate:
                return await _orderUpdateService.OrderUpdateAsync(store, settings, request);

            case OrderAdd:
                return await _orderImportService.OrderAddAsync(store, settings, request);

            // Guard for an action that passes the list check but has no case above.
            default:
                throw new ConnectorException(BaseLinkerDefaults.ErrorUnsupportedAction, $"Action {request.Action} is disabled or unknown.");
        }
    }

    /// <summary>
    /// Writes the structured call log entry for an executed connector action.
    /// </summary>
    public virtual async Task LogCallAsync(Store store, BaseLinkerSettings settings, ConnectorRequest request,
        ConnectorResult result, string errorCode, string errorText, long durationMs)
    {
        // Unknown names fall back to the raw value, so the log still shows what was requested. The
        // write check, log type and summary then use that raw text.
        var action = Normalize(request.Action) ?? request.Action;
        var failed = !string.IsNullOrEmpty(errorCode);
        var write = IsWriteAction(action);

        // successful reads only get logged on demand: a BaseLinker sync makes many of them
        if (!failed && !write && !settings.LogConnectorReads && result?.LogLevel == BaseLinkerLogLevel.Success)
            return;

        // A LogType set by the handler wins. Otherwise the type comes from the action: for
        // example, ProductsData maps to Catalog, and StatusesList falls through to the generic
        // Connector type.
        var logType = result?.LogType ?? action switch
        {
            OrderAdd => BaseLinkerLogType.OrderAdd,
            OrderUpdate => BaseLinkerLogType.OrderUpdate,
            ProductsPriceUpdate => BaseLinkerLogType.PriceUpdate,
            ProductsQuantityUpdate => BaseLinkerLogType.StockUpdate,
            OrdersGet => BaseLinkerLogType.OrderExport,
            ProductsCategories or ProductsList or ProductsData or ProductsPrices or ProductsQuantity => BaseLinkerLogType.Catalog,
            _ => BaseLinkerLogType.Connector
        };

        // A wrong password or too many attempts is logged as a warning, and any other error code
        // as an error. Successful calls take the level the handler set, defaulting to Success.
        var level = !failed
            ? result?.LogLevel ?? BaseLinkerLogLevel.Success
            : errorCode == BaseLinkerDefaults.ErrorIncorrectPassword || errorCode == BaseLinkerDefaults.ErrorTooManyAttempts
                ? BaseLinkerLogLevel.Warning
                : BaseLinkerLogLevel.Error;

        // A failure summary reads as action, error code and text, for example "OrderAdd: <code> —
        // <text>".
        var summary = !failed
            ? result?.Summary ?? action
            : $"{action}: {errorCode} — {errorText}";

        // The detail text has a Request section, a Notes section only when the result carries
        // notes, and a Response section.
        var detail = new StringBuilder();
        detail.AppendLine("[Request]");
        detail.AppendLine(request.ToLogText());
        if (result?.Notes?.Any() == true)
        {
            detail.AppendLine();
            detail.AppendLine("[Notes]");
            foreach (var note in result.Notes)
                detail.AppendLine(note);
        }
        detail.AppendLine();
        detail.AppendLine("[Response]");
        // On failure, the logged response is the error object with code and text. On success, the
        // serialized response is cut to MaxLoggedDetailsLength, so large catalog pages do not
        // bloat the log.
        detail.AppendLine(failed
            ? ConnectorJson.Serialize(new ConnectorErrorResponse { ErrorCode = errorCode, ErrorText = errorText })
            : CommonHelper.EnsureMaximumLength(ConnectorJson.Serialize(result?.Response), BaseLinkerDefaults.MaxLoggedDetailsLength));

        // A null store logs under id 0. durationMs is clamped to int.MaxValue before the cast, so
        // a very large value cannot wrap to a negative number.
        await _logService.LogAsync(settings, store?.Id ?? 0, logType, level, action, summary, detail.ToString(),
            result?.OrderId ?? 0, (int)Math.Min(int.MaxValue, durationMs), request.ClientIp);
    }

    #endregion

    #region Security counters

    public virtual bool IsBlocked(string ipAddress)
    {
        // Read-only check: an IP without a counter is not blocked. A block ends by itself once
        // BlockedUntil passes; the counter is not removed here.
        if (!Attempts.TryGetValue(ipAddress ?? string.Empty, out var counter))
            return false;

        lock (counter.Lock)
        {
            return counter.BlockedUntil > DateTime.UtcNow;
        }
    }

    public virtual async Task RegisterFailureAsync(string ipAddress)
    {
        // All null IPs share one counter under the empty-string key.
        ipAddress ??= string.Empty;
        CleanupCounters();

        var now = DateTime.UtcNow;
        // GetOrAdd can run the factory more than once under contention, but only one counter is
        // stored and every caller receives that instance, so the lock below always guards the
        // shared object.
        var counter = Attempts.GetOrAdd(ipAddress, _ => new AttemptCounter { WindowStart = now });
        int count;
        lock (counter.Lock)
        {
            // Fixed window: once FailedAttemptsWindow has elapsed since WindowStart, counting
            // restarts from zero. BlockedUntil is not cleared here, so an IP that is still blocked
            // stays blocked even though its new count starts at one.
            if (counter.WindowStart.Add(BaseLinkerDefaults.FailedAttemptsWindow) < now)
            {
                counter.WindowStart = now;
                counter.Count = 0;
            }

            counter.Count++;
            // count is copied inside the lock, so the log message reports this call's count and
            // not a later one.
            count = counter.Count;
            // Every failure at or over the limit moves BlockedUntil a full window past now, so
            // continued attempts keep extending the block. Example: if MaxFailedAttempts were 5,
            // the fifth failure inside one window would block the IP for a window length from that
            // moment, and a sixth would restart that length.
            if (counter.Count >= BaseLinkerDefaults.MaxFailedAttempts)
                counter.BlockedUntil = now.Add(BaseLinkerDefaults.FailedAttemptsWindow);
        }

        // one log entry per IP per 10 minutes (shared across shops — the counter is in memory)
        var lastNotified = NotifiedIps.GetOrAdd(ipAddress, DateTime.MinValue);
        // TryUpdate succeeds only for a caller that still sees the old timestamp, so two
        // concurrent failures from the same IP cannot both write the entry.
        if (lastNotified.AddMinutes(10) < now && NotifiedIps.TryUpdate(ipAddress, now, lastNotified))
        {
            // Settings are loaded without a store id, and the entry is logged under store 0,
            // because a failed login identifies no store.
            var settings = await _settingService.LoadSettingAsync<BaseLinkerSettings>();
            await _logService.LogAsync(settings, 0, BaseLinkerLogType.Security, BaseLinkerLogLevel.Warning, "login",
                $"{count} failed authorization attempts in {BaseLinkerDefaults.FailedAttemptsWindow.TotalMinutes:F0} min. " +
                $"Limit {BaseLinkerDefaults.MaxFailedAttempts} exceeded — IP blocked for {BaseLinkerDefaults.FailedAttemptsWindow.TotalMinutes:F0} min.",
                ipAddress: ipAddress);
        }

        // defense in depth: the security call also goes to the nopCommerce log (at most once an hour)
        if (now - _lastSecurityAlert > TimeSpan.FromHours(1))
        {
            // This limit is global, not per IP: at most one platform warning per hour, naming
            // whichever IP triggered it.
            _lastSecurityAlert = now;
            await _logger.WarningAsync($"{PluginLog.SystemName}: repeated failed authorization attempts from {ipAddress}.");
        }
    }

    public virtual void ResetFailures(string ipAddress)
    {
        // Drops the whole counter, including any active block. The IP's NotifiedIps stamp is kept,
        // so the 10-minute log limit still applies to it.
        Attempts.TryRemove(ipAddress ?? string.Empty, out _);
    }

    private static void CleanupCounters()
    {
        // Sweeps only when 10000 or more IPs are tracked, so ordinary failures pay no iteration
        // cost.
        if (Attempts.Count < 10000)
            return;

        var now = DateTime.UtcNow;
        // A ConcurrentDictionary may be enumerated while entries are removed. A counter is removed
        // only when both its block and its window have expired, checked under its lock.
        foreach (var (key, counter) in Attempts)
        {
            lock (counter.Lock)
            {
                if (counter.BlockedUntil < now && counter.WindowStart.Add(BaseLinkerDefaults.FailedAttemptsWindow) < now)
                    Attempts.TryRemove(key, out _);
            }
        }

        foreach (var (key, date) in NotifiedIps)
        {
            // Dropping a stamp older than 10 minutes does not change the log limit: a new MinValue
            // entry and an expired stamp both allow the next entry.
            if (date.AddMinutes(10) < now)
                NotifiedIps.TryRemove(key, out _);
        }
    }

    public virtual void RememberCall(int storeId, string action)
    {
        // Unknown action names are stored raw but cut to 50 characters, which bounds how much
        // client text each store's record holds.
        LastCalls[storeId] = (DateTime.UtcNow, Normalize(action) ?? CommonHelper.EnsureMaximumLength(action, 50));
    }

    public virtual (DateTime When, string Action)? GetLastCall(int storeId)
    {
        // Returns null for a store that has made no recorded call since the process started,
        // because LastCalls lives only in memory.
        return LastCalls.TryGetValue(storeId, out var lastCall) ? lastCall : null;
    }

    /// <summary>
    /// Linear, case-insensitive lookup over Actions after trimming. Returns the canonical constant
    /// or null; for example, " productslist " becomes ProductsList.
    /// </summary>
    private static string Normalize(string action)
    {
        return Actions.FirstOrDefault(item =>
            item.Equals(action?.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    #endregion

    #region Self-test

    /// <summary>
    /// Connector self-test: store access, the connector's read actions, the connector URL
    /// over HTTP and the outbound connection to BaseLinker — all in one run. The whole run
    /// is written to the plugin log as a single entry.
    /// </summary>
    public virtual async Task<SelfTestResult> RunSelfTestAsync(Store store, BaseLinkerSettings settings)
    {
        // Success starts true, and only a step with the Error status sets it to false; warnings
        // leave it true.
        var result = new SelfTestResult { Success = true };
        var okText = await _localizationService.GetResourceAsync("MelveVo.BaseLinker.SelfTest.Ok");
        var warningText = await _localizationService.GetResourceAsync("MelveVo.BaseLinker.SelfTest.Warning");
        var failedText = await _localizationService.GetResourceAsync("MelveVo.BaseLinker.SelfTest.Failed");

        // Local helper that appends a step and maps its status string to localized text. Any
        // status other than Success or Warning shows the failed text.
        void Step(string name, string status, int? items, long timeMs, string message)
        {
            result.Steps.Add(new SelfTestStep
            {
                Name = name,
                Result = status,
                ResultText = status == BaseLinkerLogLevel.Success.ToString() ? okText
                    : status == BaseLinkerLogLevel.Warning.ToString() ? warningText : failedText,
                Items = items,
                TimeMs = timeMs,
                Message = message
            });

            if (status == BaseLinkerLogLevel.Error.ToString())
                result.Success = false;
        }

        // 1. communication password and store access
        var hasPassword = !string.IsNullOrWhiteSpace(settings.CommunicationPassword);
        var storeStepName = await _localizationService.GetResourceAsync("MelveVo.BaseLinker.SelfTest.StepStoreAccess");
        // A missing password is an error. It also causes the HTTP step below to be skipped,
        // because that step authenticates with the password.
        var storeStatus = hasPassword
            ? BaseLinkerLogLevel.Success.ToString()
            : BaseLinkerLogLevel.Error.ToString();
        var storeMessage = hasPassword
            ? null
            : await _localizationService.GetResourceAsync("MelveVo.BaseLinker.SelfTest.NoPassword");
        Step(storeStepName, storeStatus, null, 0, storeMessage);

        // 2. the connector's read actions
        var fixtures = new List<(string Action, Dictionary<string, string> Query)>
        {
            (FileVersion, new Dictionary<string, string>()),
            (SupportedMethods, new Dictionary<string, string>()),
            (ProductsCategories, new Dictionary<string, string>()),
            (StatusesList, new Dictionary<string, string>()),
            (DeliveryMethodsList, new Dictionary<string, string>()),
            (OrdersGet, new Dictionary<string, string> { ["date_from"] = DateTimeOffset.UtcNow.AddDays(-30).ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture), ["page"] = "1" }),
            (ProductsList, new Dictionary<string, string> { ["page"] = "1" })
        };

        // Each fixture runs through ExecuteAsync. Actions disabled in settings therefore fail the
        // supported-method check and are reported as warnings. OrdersGet asks for page 1 of the
        // last 30 days, with the start date as a Unix timestamp in invariant culture.
        foreach (var fixture in fixtures)
        {
            var fixtureName = fixture.Action;
            var query = fixture.Query;
            // Each fixture's own dictionary receives its action key before the request is built
            // from it.
            query["action"] = fixtureName;

            // NoSideEffects is set on every self-test request.
            var request = new ConnectorRequest(query, "self-test") { NoSideEffects = true };
            var stopwatch = Stopwatch.StartNew();
            try
            {
                var response = await ExecuteAsync(store, settings, request);
                Step(fixtureName, BaseLinkerLogLevel.Success.ToString(), CountItems(response.Response), stopwatch.ElapsedMilliseconds, null);
            }
            catch (ConnectorException exception)
            {
                // Only ErrorUnsupportedAction is downgraded to a warning, because it means the
                // action is switched off. Other connector errors and unexpected exceptions are
                // errors and fail the test.
                Step(fixtureName, exception.ErrorCode == BaseLinkerDefaults.ErrorUnsupportedAction ? BaseLinkerLogLevel.Warning.ToString() : BaseLinkerLogLevel.Error.ToString(),
                    null, stopwatch.ElapsedMilliseconds, exception.ErrorCode + " " + exception.ErrorText);
            }
            catch (Exception exception)
            {
                Step(fixtureName, BaseLinkerLogLevel.Error.ToString(), null, stopwatch.ElapsedMilliseconds, exception.Message);
            }
        }

        var httpStepName = await _localizationService.GetResourceAsync("MelveVo.BaseLinker.SelfTest.StepHttp");
        // A null store URL becomes empty. A trailing slash is added only when missing, so the
        // connector path is joined with exactly one slash.
        var storeUrl = store.Url ?? string.Empty;
        if (!storeUrl.EndsWith('/'))
            storeUrl += "/";
        var connectorUrl = storeUrl + BaseLinkerDefaults.ConnectorPath;

        if (hasPassword)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                // Sends a real POST to the store's own connector URL with the stored password and
                // the FileVersion action. The 10-second timeout covers both the request and
                // reading the body.
                var client = _httpClientFactory.CreateClient(NopHttpDefaults.DefaultHttpClient);
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                using var content = new FormUrlEncodedContent(
                [
                    new(ConnectorRequest.PasswordField, settings.CommunicationPassword.Trim()),
                    new("action", FileVersion)
                ]);
                using var response = await client.PostAsync(connectorUrl, content, timeout.Token);
                var body = JToken.Parse(await response.Content.ReadAsStringAsync(timeout.Token));
                // A Platform key means the connector answered FileVersion. Anything else, such as
                // an error object, is a warning with the returned code and message appended and
                // trimmed.
                if (body[BaseLinkerParams.Platform] != null)
                    Step(httpStepName, BaseLinkerLogLevel.Success.ToString(), 1, stopwatch.ElapsedMilliseconds, connectorUrl);
                else
                    Step(httpStepName, BaseLinkerLogLevel.Warning.ToString(), null, stopwatch.ElapsedMilliseconds,
                        $"{connectorUrl} {body[BaseLinkerParams.ErrorCode]} {body[BaseLinkerParams.ErrorMessage]}".Trim());
            }
            catch (Exception exception)
            {
                // Network errors, timeouts and non-JSON bodies (JToken.Parse throws on those) are
                // warnings, so an unreachable URL alone does not fail the self-test.
                Step(httpStepName, BaseLinkerLogLevel.Warning.ToString(), null, stopwatch.ElapsedMilliseconds,
                    string.Format(await _localizationService.GetResourceAsync("MelveVo.BaseLinker.SelfTest.Unreachable"),
                        connectorUrl + " " + exception.Message));
            }
        }

        // 3. an outward connection to BaseLinker (getOrderSources)
        if (settings.ApiEnabled && !string.IsNullOrWhiteSpace(settings.ApiToken))
        {
            var stopwatch = Stopwatch.StartNew();
            // Runs only when the API is enabled and a token is set. A returned error makes this
            // step, and so the whole test, fail; otherwise the number of shops is recorded as the
            // item count.
            var (shops, error) = await _apiService.TestConnectionAsync(settings, store.Id);
            var apiStepName = await _localizationService.GetResourceAsync("MelveVo.BaseLinker.SelfTest.StepBaseLinker");
            Step(apiStepName, error == null ? "Success" : "Error", error == null ? shops.Count : null,
                stopwatch.ElapsedMilliseconds, error);
        }

        // Overall level: any error wins, then any warning, else success. The same steps are
        // counted for the summary, giving text such as "8 OK, 1 warnings, 0 errors".
        var level = result.Steps.Any(step => step.Result == BaseLinkerLogLevel.Error.ToString()) ? BaseLinkerLogLevel.Error
            : result.Steps.Any(step => step.Result == BaseLinkerLogLevel.Warning.ToString()) ? BaseLinkerLogLevel.Warning : BaseLinkerLogLevel.Success;

        // The full step list is serialized as indented JSON into the detail of the single log
        // entry.
        await _logService.LogAsync(settings, store.Id, BaseLinkerLogType.SelfTest, level, "selfTest",
            $"{result.Steps.Count(step => step.Result == BaseLinkerLogLevel.Success.ToString())} OK, " +
            $"{result.Steps.Count(step => step.Result == BaseLinkerLogLevel.Warning.ToString())} warnings, " +
            $"{result.Steps.Count(step => step.Result == BaseLinkerLogLevel.Error.ToString())} errors",
            JsonConvert.SerializeObject(result.Steps, Formatting.Indented));

        return result;
    }

    /// <summary>
    /// Derives, for display only, the number of entries in a self-test step's response.
    /// </summary>
    private static int CountItems(object response)
    {
        // JSON objects count their properties, excluding an error-message key; arrays and other
        // collections count their elements; anything else, such as the FileVersion object, counts
        // as 1.
        return response switch
        {
            JObject obj => obj.Properties().Count(property => property.Name != BaseLinkerParams.ErrorMessage),
            JArray arr => arr.Count,
            System.Collections.ICollection col => col.Count,
            _ => 1
        };
    }

    #endregion

    #region Nested classes

    /// <summary>
    /// Mutable per-IP state. Count, WindowStart and BlockedUntil are read and written only while
    /// holding Lock, apart from WindowStart being set at creation before the counter is shared.
    /// </summary>
    private class AttemptCounter
    {
        public int Count;
        public DateTime WindowStart;
        public DateTime BlockedUntil;
        public readonly object Lock = new();
    }

    #endregion
}
