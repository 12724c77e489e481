using System.Text;
using MelveVo.Plugin.Misc.BaseLinker.Infrastructure.Cache;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Http;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.BaseLinker;

/// <summary>
/// Licence of the plugin: the vendor's licence server tells the status of this store's URL and
/// serial number. The answer is kept until <see cref="RefreshRegisterAsync"/>.
/// </summary>
public class TestDataPlugin
{
    #region Fields

    private const string LicensePrefix = BaseLinkerCachePrefixes.BaseLinkerPrefix + "license.";

    /// <summary>{0}: store URL</summary>
    private static CacheKey LicenseCacheKey => new(LicensePrefix + "{0}", LicensePrefix);

    private const string TrialExpiredText = @"The trial period of the MelveVo BaseLinker Integration plugin has ended. Enter a serial number on the plugin configuration page in nopCommerce.";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ISettingService _settingService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly IStoreContext _storeContext;
    private readonly List<string> _errors = new();
    private LicenseAnswer _answer;

    #endregion

    #region Ctor

    public TestDataPlugin(IHttpClientFactory httpClientFactory,
        ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        IStoreContext storeContext)
    {
        _httpClientFactory = httpClientFactory;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _storeContext = storeContext;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Answer of the licence server.
    /// </summary>
    private class LicenseAnswer
    {
        public LicenseStatus Status { get; set; }
        public string Message { get; set; }
        public string TrialEnd { get; set; }
    }

    /// <summary>
    /// Sends a request to the licence server.
    /// </summary>
    /// <param name="action">Requested action.</param>
    /// <param name="serialNumber">Serial number from the settings.</param>
    /// <returns>The answer, or the reason of the refusal.</returns>
    private async Task<(LicenseAnswer Answer, string Error)> AskServerAsync(string action, string serialNumber)
    {
        try
        {
            var payload = JsonConvert.SerializeObject(new
            {
                action,
                plugin = PluginLog.SystemName,
                version = PluginLog.ReleaseVersion,
                storeUrl = await GetStoreUrlAsync(),
                serialNumber = serialNumber ?? string.Empty
            });

            var client = _httpClientFactory.CreateClient(NopHttpDefaults.DefaultHttpClient);
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(BaseLinkerDefaults.LicenseServerUrl, content);
            var body = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                var answer = JsonConvert.DeserializeObject<LicenseAnswer>(body);
                if (answer != null)
                    return (answer, null);
            }

            string reason = null;
            try
            {
                reason = JObject.Parse(body).Value<string>("message");
            }
            catch (JsonException)
            {
                // not a JSON answer
            }

            return (null, string.IsNullOrWhiteSpace(reason)
                ? $"The licence server refused the request ({(int)response.StatusCode})."
                : reason);
        }
        catch (Exception exception)
        {
            return (null, "The licence server could not be reached: " + exception.Message);
        }
    }

    /// <summary>
    /// Gets the kept answer, asking the licence server when there is none.
    /// </summary>
    private async Task<LicenseAnswer> GetAnswerAsync()
    {
        if (_answer != null)
            return _answer;

        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(LicenseCacheKey, await GetStoreUrlAsync());

        _answer = await _staticCacheManager.GetAsync(cacheKey, async () =>
        {
            var serialNumber = (await _settingService.LoadSettingAsync<BaseLinkerSettings>()).SerialNumber;
            var (answer, error) = await AskServerAsync("check", serialNumber);
            if (answer != null)
                return answer;

            var hasSerialNumber = !string.IsNullOrWhiteSpace(serialNumber);

            return new LicenseAnswer
            {
                Status = hasSerialNumber ? LicenseStatus.Expired : LicenseStatus.TrialExpired,
                Message = (hasSerialNumber ? BaseLinkerDefaults.LicenseExpiredText : TrialExpiredText) + " " + error
            };
        });

        return _answer;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the licence status.
    /// </summary>
    public virtual async Task<LicenseStatus> GetLicenseStatusAsync() => (await GetAnswerAsync()).Status;

    /// <summary>
    /// Gets the message about the licence; empty when there is nothing to tell.
    /// </summary>
    public virtual async Task<string> GetMessageAboutLicenceAsync() => (await GetAnswerAsync()).Message;

    /// <summary>
    /// Gets the URL of the current store, which the licence is bound to.
    /// </summary>
    public virtual async Task<string> GetStoreUrlAsync() => (await _storeContext.GetCurrentStoreAsync()).Url;

    /// <summary>
    /// Gets the end of the trial period told by the licence server (after the status was read).
    /// </summary>
    public virtual string GetTrialPeriodEnd() => _answer?.TrialEnd ?? string.Empty;

    /// <summary>
    /// Forgets the kept answer, so the licence server is asked again.
    /// </summary>
    public virtual async Task RefreshRegisterAsync()
    {
        _answer = null;
        await _staticCacheManager.RemoveByPrefixAsync(LicensePrefix);
    }

    /// <summary>
    /// Asks the licence server to extend the trial period.
    /// </summary>
    /// <returns>Whether the server extended it; otherwise see <see cref="GetErrors"/>.</returns>
    public virtual async Task<bool> RenewTrialPeriodAsync()
    {
        _errors.Clear();

        var serialNumber = (await _settingService.LoadSettingAsync<BaseLinkerSettings>()).SerialNumber;
        var (_, error) = await AskServerAsync("renewTrial", serialNumber);
        if (error != null)
        {
            _errors.Add(error);
            return false;
        }

        await RefreshRegisterAsync();
        return true;
    }

    /// <summary>
    /// Gets whether the last request was refused.
    /// </summary>
    public virtual bool HasErrors() => _errors.Any();

    /// <summary>
    /// Gets the reasons of the last refusal.
    /// </summary>
    public virtual IList<string> GetErrors() => _errors;

    #endregion
}
