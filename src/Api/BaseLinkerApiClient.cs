using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.BaseLinker.Logger;
using Newtonsoft.Json;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.BaseLinker.Api;

/// <summary>
/// Typowany klient HTTP dla BaseLinker API.
/// Wszystkie wywołania idą przez metodę <see cref="CallAsync{TResponse}"/> —
/// throttle per-token, retry błędów przejściowych dla read-only, logowanie do ZENDATRALogger.
/// </summary>
public class BaseLinkerApiClient
{
    #region Fields

    public static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
    {
        NullValueHandling = NullValueHandling.Ignore,
        Formatting = Formatting.None,
        Culture = CultureInfo.InvariantCulture,
        FloatParseHandling = FloatParseHandling.Decimal,
        DateParseHandling = DateParseHandling.None
    };

    private sealed class RateLimitState
    {
        public readonly object Lock = new();
        public DateTime NextSlot = DateTime.MinValue;
        public DateTime BlockedUntilUtc = DateTime.MinValue;
    }

    private static readonly ConcurrentDictionary<string, RateLimitState> RateLimitStates = new();
    private static readonly Regex RateLimitUntilRegex = new(@"until\s+((?:[0-9]{4}-[0-9]{2}-[0-9]{2}[T ])?[0-9]{2}:[0-9]{2}:[0-9]{2})\.?", RegexOptions.Compiled);

    private readonly ZENDATRALogger zendatraLogger;
    private readonly HttpClient httpClient;
    private readonly ISettingService settingService;
    private bool? debugEnabledCached;

    #endregion

    #region Ctor

    public BaseLinkerApiClient(
        HttpClient httpClient,
        ZENDATRALogger zendatraLogger,
        ISettingService settingService)
    {
        // Timeout każdego wywołania (30 s) wyznacza cts w ExecuteAsync. Nie używamy httpClient.Timeout.
        httpClient.Timeout = Timeout.InfiniteTimeSpan; // wyłączamy per-call timeout; użyjemy CancellationToken
        httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd(BaseLinkerDefaults.UserAgent);
        this.httpClient = httpClient;
        this.zendatraLogger = zendatraLogger;
        this.settingService = settingService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Stabilny skrót tokena API do identyfikacji tokena (sam token nie trafia do logów).
    /// </summary>
    public static string GetTokenHash(string token)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token?.Trim() ?? string.Empty))).Substring(0, 32);
    }

    /// <summary>
    /// Zwraca UTC końca ewentualnej lokalnej blokady limitu dla tokena.
    /// </summary>
    public static DateTime? GetBlockedUntilUtc(string token)
    {
        var state = RateLimitStates.TryGetValue(GetTokenHash(token), out var value) ? value : null;
        if (state == null)
            return null;

        lock (state.Lock)
            return state.BlockedUntilUtc > DateTime.UtcNow ? state.BlockedUntilUtc : null;
    }

    /// <summary>
    /// Per-token throttle: minimalny odstęp pomiędzy startem requestów dla jednego tokena.
    /// </summary>
    private static async Task EnsureTokenSlotAsync(string token)
    {
        // Atomowa rezerwacja slotu per token.
        var hash = GetTokenHash(token);
        var state = RateLimitStates.GetOrAdd(hash, _ => new RateLimitState());

        TimeSpan wait;
        lock (state.Lock)
        {
            var now = DateTime.UtcNow;
            if (state.BlockedUntilUtc > now)
                throw new BaseLinkerApiException(
                    $"BaseLinker rate limit exceeded for this token until {state.BlockedUntilUtc:O}.",
                    apiErrorCode: BaseLinkerApiException.RateLimitErrorCode,
                    httpStatusCode: (int)HttpStatusCode.TooManyRequests,
                    isTransient: false)
                {
                    BlockedUntilUtc = state.BlockedUntilUtc
                };

            var slot = state.NextSlot > now ? state.NextSlot : now;
            state.NextSlot = slot.Add(BaseLinkerDefaults.MinApiRequestInterval);

            wait = slot - now;
        }

        if (wait <= TimeSpan.Zero)
            return;

        // async wait poza lockiem — bez blokowania wątku
        await Task.Delay(wait);
    }

    private static DateTime SetRateLimitBlock(string token, string apiMessage)
    {
        var blockedUntil = DateTime.UtcNow.Add(BaseLinkerDefaults.RateLimitPause);
        var match = RateLimitUntilRegex.Match(apiMessage ?? string.Empty);
        if (match.Success
            && DateTime.TryParse(match.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var embedded))
        {
            try
            {
                var utc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(embedded, DateTimeKind.Unspecified), GetApiTimeZone());
                if (utc > DateTime.UtcNow && utc < DateTime.UtcNow.AddDays(1))
                    blockedUntil = utc;
            }
            catch
            {
                // Zachowaj domyślną pauzę — nie udało się przeliczyć czasu z komunikatu API.
            }
        }

        var state = RateLimitStates.GetOrAdd(GetTokenHash(token), _ => new RateLimitState());
        lock (state.Lock)
            if (blockedUntil > state.BlockedUntilUtc)
                state.BlockedUntilUtc = blockedUntil;
        return blockedUntil;
    }

    /// <summary>
    /// Polski czas API BaseLinker z bezpieczną nazwą dla Windows i Linux.
    /// </summary>
    private static TimeZoneInfo GetApiTimeZone()
    {
        foreach (var id in new[] { "Europe/Warsaw", "Central European Standard Time" })
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch
            {
                // Spróbuj kolejnej nazwy. UTC jest fail-safe.
            }
        }
        return TimeZoneInfo.Utc;
    }

    private async Task<bool> IsDebugEnabledAsync()
    {
        // Cachowane w polu klasy — odczyt ustawień tylko raz na żywotność klienta.
        return debugEnabledCached ?? (debugEnabledCached = (await settingService.LoadSettingAsync<BaseLinkerSettings>()).showDebugInfo).Value;
    }

    #endregion

    #region Core API call

    /// <summary>
    /// Wykonuje POST (form-urlencoded) z parametrami method + parameters; token idzie w nagłówku.
    /// Deserializuje envelope i całą odpowiedź przez <typeparamref name="TResponse"/>.
    /// </summary>
    /// <typeparam name="TResponse">Konkretny typ envelope (np. GetOrdersResponse).</typeparam>
    /// <param name="token">API token sklepu.</param>
    /// <param name="method">Nazwa metody API, np. getOrders / orderAdd.</param>
    /// <param name="parameters">Obiekt parametrów; null dozwolone, gdy metoda nie przyjmuje parametrów.</param>
    /// <param name="isRead">True = idempotentny read → retry na błąd przejściowy; false = write / create.</param>
    public virtual async Task<TResponse> CallAsync<TResponse>(
        string token,
        string method,
        object parameters,
        bool isRead = false)
        where TResponse : ApiEnvelope
    {
        if (string.IsNullOrWhiteSpace(token))
            throw new BaseLinkerApiException("BaseLinker API token is empty.", apiErrorCode: "ERROR_CONFIG", httpStatusCode: 0, isTransient: false);

        var json = parameters == null ? "{}" : JsonConvert.SerializeObject(parameters, SerializerSettings);
        var attempts = isRead ? 2 : 1;   // read → 2 próby, write → 1

        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await ExecuteAsync<TResponse>(token, method, json);
            }
            catch (BaseLinkerApiException ex) when (ex.IsTransient && !ex.IsRateLimit && attempt < attempts)
            {
                // Read-only retry na błąd przejściowy. Write nigdy nie retryowane (może zmienić stan).
            }
        }
    }

    private async Task<TResponse> ExecuteAsync<TResponse>(string token, string method, string json)
        where TResponse : ApiEnvelope
    {
        await EnsureTokenSlotAsync(token);

        using var request = new HttpRequestMessage(HttpMethod.Post, BaseLinkerDefaults.ApiUrl);
        request.Content = new FormUrlEncodedContent(new[]
        {
            new KeyValuePair<string, string>("method", method),
            new KeyValuePair<string, string>("parameters", json)
        });
        request.Headers.TryAddWithoutValidation("X-BLToken", token.Trim());

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(BaseLinkerDefaults.ApiTimeoutSeconds));
        var stopwatch = Stopwatch.StartNew();

        string responseContent;
        HttpStatusCode statusCode;

        try
        {
            using var response = await httpClient.SendAsync(request, cts.Token);
            statusCode = response.StatusCode;
            responseContent = await response.Content.ReadAsStringAsync(cts.Token);
        }
        catch (OperationCanceledException ocEx)
        {
            // Brak odpowiedzi w ciągu 30 s — błąd przejściowy.
            if (await IsDebugEnabledAsync())
            {
                await zendatraLogger.LogMessageAsync(
                    $"[BL.API.{method}] TIMEOUT elapsedMs={stopwatch.ElapsedMilliseconds}{Environment.NewLine}request={json}");
            }
            throw new BaseLinkerApiException(
                $"API call '{method}' did not receive a response within {BaseLinkerDefaults.ApiTimeoutSeconds} s.",
                apiErrorCode: null,
                httpStatusCode: 0,
                isTransient: true,
                innerException: ocEx);
        }
        catch (HttpRequestException httpEx)
        {
            if (await IsDebugEnabledAsync())
                await zendatraLogger.LogMessageAsync($"[BL.API.{method}] NETWORK_EXCEPTION: {httpEx.Message}");
            throw new BaseLinkerApiException(
                $"Network error calling BaseLinker: {httpEx.Message}",
                apiErrorCode: null,
                httpStatusCode: 0,
                isTransient: true,
                innerException: httpEx);
        }

        if (await IsDebugEnabledAsync())
        {
            await zendatraLogger.LogMessageAsync(
                $"[BL.API.{method}] http={(int)statusCode} elapsedMs={stopwatch.ElapsedMilliseconds}{Environment.NewLine}" +
                $"request={json}{Environment.NewLine}" +
                $"response={BaseLinkerLogRedactor.Truncate(responseContent, 20000)}");
        }

        ApiEnvelope envelope = null;
        try
        {
            envelope = JsonConvert.DeserializeObject<ApiEnvelope>(responseContent ?? string.Empty, SerializerSettings);
        }
        catch (JsonException)
        {
            // Body nie jest envelope — obsługa poniżej
        }

        if (envelope == null || string.IsNullOrEmpty(envelope.Status))
        {
            // Envelope brakujący/wadliwy — komunikat z kodem HTTP.
            var msg = $"BaseLinker API returned HTTP {(int)statusCode} with empty/invalid envelope for method '{method}'.";
            var ex = new BaseLinkerApiException(msg, apiErrorCode: null, httpStatusCode: (int)statusCode, isTransient: false);
            if (ex.IsRateLimit)
                ex.BlockedUntilUtc = SetRateLimitBlock(token, responseContent);
            throw ex;
        }

        if (!envelope.Status.Equals(BaseLinkerDefaults.SuccessStatus, StringComparison.OrdinalIgnoreCase))
        {
            // BaseLinker application error (ERROR_TOKEN, ERROR_DB, ERROR_NO_ORDERS, etc.)
            var ex = new BaseLinkerApiException(
                string.IsNullOrWhiteSpace(envelope.ErrorMessage)
                    ? $"BaseLinker API returned an error status for method '{method}'."
                    : envelope.ErrorMessage,
                apiErrorCode: envelope.ErrorCode,
                httpStatusCode: (int)statusCode,
                isTransient: false);
            if (ex.IsRateLimit)
                ex.BlockedUntilUtc = SetRateLimitBlock(token, envelope.ErrorMessage);
            throw ex;
        }

        if (statusCode != HttpStatusCode.OK)
        {
            // status=SUCCESS ale HTTP nie-200: defensywnie traktujemy jako błąd.
            throw new BaseLinkerApiException(
                $"BaseLinker API returned HTTP {(int)statusCode} despite success status for method '{method}'.",
                apiErrorCode: envelope.ErrorCode,
                httpStatusCode: (int)statusCode,
                isTransient: false);
        }

        return JsonConvert.DeserializeObject<TResponse>(responseContent, SerializerSettings);
    }

    #endregion
}
