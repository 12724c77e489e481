// Stand-in of nopCommerce's configuration, localization, caching, event, context and helper services:
// plain behaviour over the SQLite repositories and the host's HTTP context.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Vendors;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;

namespace Nop.Services.Configuration
{
    /// <summary>Settings stored as "{class}.{property}" rows per store; a store without its own row falls back to store 0.</summary>
    public class SettingService : ISettingService
    {
        private readonly IRepository<Setting> _settingRepository;

        public SettingService(IRepository<Setting> settingRepository)
        {
            _settingRepository = settingRepository;
        }

        private static string GetKey<T, TPropType>(Expression<Func<T, TPropType>> keySelector) =>
            GetKey(typeof(T), ((MemberExpression)keySelector.Body).Member.Name);

        private static string GetKey(Type type, string propertyName) => $"{type.Name}.{propertyName}".ToLowerInvariant();

        private static IEnumerable<PropertyInfo> SettingProperties(Type type) =>
            type.GetProperties().Where(property => property.CanRead && property.CanWrite);

        private static string ToText(object value) => value switch
        {
            null => string.Empty,
            DateTime date => date.ToString("o", CultureInfo.InvariantCulture),
            IEnumerable<string> list when value is not string => string.Join(",", list),
            _ => TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value)
        };

        private static object FromText(string text, Type type)
        {
            if (type == typeof(List<string>))
                return text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            var underlying = Nullable.GetUnderlyingType(type) ?? type;
            if (underlying == typeof(DateTime) && text.Length > 0)
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
        }

        private async Task SetAsync(string key, object value, int storeId)
        {
            var setting = await _settingRepository.Table.FirstOrDefaultAsync(s => s.Name == key && s.StoreId == storeId);
            if (setting == null)
                await _settingRepository.InsertAsync(new Setting { Name = key, Value = ToText(value), StoreId = storeId });
            else
            {
                setting.Value = ToText(value);
                await _settingRepository.UpdateAsync(setting);
            }
        }

        public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
        {
            var prefix = typeof(T).Name.ToLowerInvariant() + ".";
            var rows = (await _settingRepository.Table.Where(s => s.Name.StartsWith(prefix) && (s.StoreId == 0 || s.StoreId == storeId)).ToListAsync())
                .OrderBy(s => s.StoreId == storeId ? 0 : 1).GroupBy(s => s.Name).ToDictionary(g => g.Key, g => g.First().Value);
            var settings = new T();
            foreach (var property in SettingProperties(typeof(T)))
                if (rows.TryGetValue(GetKey(typeof(T), property.Name), out var text))
                    property.SetValue(settings, FromText(text, property.PropertyType));
            return settings;
        }

        public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in SettingProperties(typeof(T)))
                await SetAsync(GetKey(typeof(T), property.Name), property.GetValue(settings), storeId);
        }

        public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new() =>
            SetAsync(GetKey(keySelector), keySelector.Compile()(settings), storeId);

        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
                await SaveSettingAsync(settings, keySelector, storeId, clearCache);
            else
            {
                var key = GetKey(keySelector);
                await _settingRepository.DeleteAsync(s => s.Name == key && s.StoreId == storeId);
            }
        }

        public async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
        {
            var key = GetKey(keySelector);
            return await _settingRepository.Table.AnyAsync(s => s.Name == key && s.StoreId == storeId);
        }

        public async Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var prefix = typeof(T).Name.ToLowerInvariant() + ".";
            await _settingRepository.DeleteAsync(s => s.Name.StartsWith(prefix));
        }

        /// <summary>
        /// Does nothing, because this stub keeps no settings cache and LoadSettingAsync always
        /// reads the repository; the clearCache arguments are ignored for the same reason.
        /// </summary>
        public Task ClearCacheAsync() => Task.CompletedTask;
    }
}
namespace Nop.Services.Localization
{
    public class LanguageService : ILanguageService
    {
        private readonly IRepository<Language> _languageRepository;

        public LanguageService(IRepository<Language> languageRepository)
        {
            _languageRepository = languageRepository;
        }

        public async Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0) =>
            await _languageRepository.Table.Where(l => showHidden || l.Published).OrderBy(l => l.DisplayOrder).ThenBy(l => l.Id).ToListAsync();
    }

    /// <summary>Locale resources per language; entities carry no localized values, so GetLocalizedAsync reads the property.</summary>
    public class LocalizationService : ILocalizationService
    {
        private readonly ILanguageService _languageService;
        private readonly IRepository<LocaleStringResource> _resourceRepository;

        public LocalizationService(ILanguageService languageService, IRepository<LocaleStringResource> resourceRepository)
        {
            _languageService = languageService;
            _resourceRepository = resourceRepository;
        }

        private async Task<string> FindResourceAsync(string resourceKey, int? languageId)
        {
            // With no languageId, the first published language is used, whereas nopCommerce takes
            // the current working language.
            var language = languageId ?? (await _languageService.GetAllLanguagesAsync()).FirstOrDefault()?.Id ?? 0;
            var key = resourceKey.Trim().ToLowerInvariant();
            return (await _resourceRepository.Table.FirstOrDefaultAsync(r => r.LanguageId == language && r.ResourceName == key))?.ResourceValue;
        }

        public async Task<string> GetResourceAsync(string resourceKey) => await FindResourceAsync(resourceKey, null) ?? resourceKey;

        public async Task<string> GetResourceAsync(string resourceKey, int languageId) =>
            await FindResourceAsync(resourceKey, languageId > 0 ? languageId : null) ?? resourceKey;

        public Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector, int? languageId = null) where TEntity : BaseEntity =>
            Task.FromResult(keySelector.Compile()(entity));

        public async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct =>
            await FindResourceAsync($"Enums.{typeof(TEnum)}.{enumValue}", languageId)
            ?? Regex.Replace(enumValue.ToString(), "(?<=[a-z])([A-Z])", " $1");

        public async Task<string> GetLocalizedFriendlyNameAsync<TPlugin>(TPlugin plugin, int languageId) where TPlugin : IPlugin =>
            await FindResourceAsync($"Plugins.FriendlyName.{plugin.PluginDescriptor.SystemName}", languageId > 0 ? languageId : null)
            ?? plugin.PluginDescriptor.FriendlyName;

        public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
        {
            var languageIds = languageId.HasValue ? [languageId.Value] : (await _languageService.GetAllLanguagesAsync(true)).Select(l => l.Id).ToList();
            foreach (var language in languageIds)
                foreach (var (name, value) in resources)
                {
                    var key = name.Trim().ToLowerInvariant();
                    var resource = await _resourceRepository.Table.FirstOrDefaultAsync(r => r.LanguageId == language && r.ResourceName == key);
                    if (resource == null)
                        await _resourceRepository.InsertAsync(new LocaleStringResource { LanguageId = language, ResourceName = key, ResourceValue = value });
                    else
                    {
                        resource.ResourceValue = value;
                        await _resourceRepository.UpdateAsync(resource);
                    }
                }
        }

        public async Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
        {
            var prefix = resourceNamePrefix.Trim().ToLowerInvariant();
            await _resourceRepository.DeleteAsync(r => r.ResourceName.StartsWith(prefix) && (languageId == null || r.LanguageId == languageId));
        }
    }
}
namespace Nop.Core.Caching
{
    /// <summary>In-process cache (one per host); keys are formatted with their parameters, removal by prefix matches keys and their prefixes.</summary>
    public class MemoryCacheManager : IStaticCacheManager
    {
        private readonly ConcurrentDictionary<string, (CacheKey Key, object Value)> Entries = new();

        public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters) =>
            new(string.Format(CultureInfo.InvariantCulture, cacheKey.Key, cacheKeyParameters), cacheKey.Prefixes.Select(prefix => string.Format(CultureInfo.InvariantCulture, prefix, cacheKeyParameters)).ToArray())
            { CacheTime = cacheKey.CacheTime };

        /// <summary>
        /// CacheTime is copied into prepared keys but never read: entries stay until they are
        /// removed by key or prefix, unlike nopCommerce, where they expire after their cache time.
        /// </summary>
        public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
        {
            if (Entries.TryGetValue(key.Key, out var entry))
                return (T)entry.Value;
            var value = await acquire();
            if (value != null)
                Entries[key.Key] = (key, value);
            return value;
        }

        public Task<T> GetAsync<T>(CacheKey key, T defaultValue = default) =>
            Task.FromResult(Entries.TryGetValue(key.Key, out var entry) ? (T)entry.Value : defaultValue);

        public Task SetAsync<T>(CacheKey key, T data)
        {
            if (data != null)
                Entries[key.Key] = (key, data);
            return Task.CompletedTask;
        }

        public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            Entries.TryRemove(PrepareKeyForDefaultCache(cacheKey, cacheKeyParameters).Key, out _);
            return Task.CompletedTask;
        }

        public Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
        {
            prefix = string.Format(CultureInfo.InvariantCulture, prefix, prefixParameters);
            foreach (var entry in Entries.Where(entry => entry.Key.StartsWith(prefix) || entry.Value.Key.Prefixes.Any(p => p.StartsWith(prefix))).ToList())
                Entries.TryRemove(entry.Key, out _);
            return Task.CompletedTask;
        }
    }

    /// <summary>In-process lock (one per host): an action whose resource is already locked is not run.</summary>
    public class Locker : ILocker
    {
        private readonly ConcurrentDictionary<string, SemaphoreSlim> Locks = new();

        /// <summary>
        /// expirationTime is ignored: the lock lasts exactly as long as the action runs and is
        /// freed on return or exception, whereas nopCommerce's lock also expires after that time.
        /// </summary>
        public async Task<bool> PerformActionWithLockAsync(string resource, TimeSpan expirationTime, Func<Task> action)
        {
            var semaphore = Locks.GetOrAdd(resource, _ => new SemaphoreSlim(1, 1));
            if (!await semaphore.WaitAsync(0))
                return false;
            try
            {
                await action();
                return true;
            }
            finally
            {
                semaphore.Release();
            }
        }
    }
}
namespace Nop.Core.Events
{
    /// <summary>Calls every registered IConsumer of the event in the current scope.</summary>
    public class EventPublisher : IEventPublisher
    {
        private readonly IServiceProvider _serviceProvider;

        public EventPublisher(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// An exception from a consumer stops the loop and reaches the caller, whereas nopCommerce
        /// logs such an exception and goes on to the next consumer.
        /// </summary>
        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            foreach (var consumer in _serviceProvider.GetServices<IConsumer<TEvent>>())
                await consumer.HandleEventAsync(@event);
        }
    }
}
namespace Nop.Core
{
    /// <summary>The store whose URL host is the request's, else the first store; the admin's store scope is a generic attribute.</summary>
    public class WebStoreContext : IStoreContext
    {
        public const string StoreScopeAttribute = "AdminAreaStoreScopeConfiguration";

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IRepository<Store> _storeRepository;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IWorkContext _workContext;

        public WebStoreContext(IHttpContextAccessor httpContextAccessor, IRepository<Store> storeRepository, IGenericAttributeService genericAttributeService, IWorkContext workContext)
        {
            _httpContextAccessor = httpContextAccessor;
            _storeRepository = storeRepository;
            _genericAttributeService = genericAttributeService;
            _workContext = workContext;
        }

        public async Task<Store> GetCurrentStoreAsync()
        {
            var stores = await _storeRepository.Table.OrderBy(s => s.Id).ToListAsync();
            var host = _httpContextAccessor.HttpContext?.Request.Host.Value;
            return stores.FirstOrDefault(s => host != null && Uri.TryCreate(s.Url, UriKind.Absolute, out var url) && url.Authority.Equals(host, StringComparison.OrdinalIgnoreCase))
                ?? stores.FirstOrDefault();
        }

        public async Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            if (await _storeRepository.Table.CountAsync() < 2)
                return 0;
            var storeId = await _genericAttributeService.GetAttributeAsync<int>(await _workContext.GetCurrentCustomerAsync(), StoreScopeAttribute);
            return await _storeRepository.GetByIdAsync(storeId) != null ? storeId : 0;
        }
    }

    /// <summary>No sign-in in the stand-in host: the current customer is the administrator (the first customer without a system name).</summary>
    public class WebWorkContext : IWorkContext
    {
        private readonly IRepository<Customer> _customerRepository;

        public WebWorkContext(IRepository<Customer> customerRepository)
        {
            _customerRepository = customerRepository;
        }

        public async Task<Customer> GetCurrentCustomerAsync() =>
            await _customerRepository.Table.Where(c => c.SystemName == null && !c.Deleted).OrderBy(c => c.Id).FirstOrDefaultAsync();

        /// <summary>
        /// Always null here, so no vendor restrictions apply to the current customer.
        /// </summary>
        public Task<Vendor> GetCurrentVendorAsync() => Task.FromResult<Vendor>(null);
    }
}
namespace Nop.Core.Infrastructure
{
    public class NopFileProvider : INopFileProvider
    {
        private readonly string _root;

        public NopFileProvider(IHostEnvironment environment)
        {
            _root = environment.ContentRootPath;
        }

        public string MapPath(string path) => Path.Combine(_root, path.TrimStart('~', '/').Replace('/', Path.DirectorySeparatorChar));

        public string GetFileName(string path) => Path.GetFileName(path);
    }
}
namespace Nop.Services.Helpers
{
    /// <summary>The stand-in's users work in UTC.</summary>
    public class DateTimeHelper : IDateTimeHelper
    {
        /// <summary>
        /// sourceDateTimeKind is ignored and the value is not shifted; only its kind is set to Utc.
        /// </summary>
        public Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind) => Task.FromResult(DateTime.SpecifyKind(dt, DateTimeKind.Utc));

        public DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone) =>
            TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), sourceTimeZone);

        public Task<TimeZoneInfo> GetCurrentTimeZoneAsync() => Task.FromResult(TimeZoneInfo.Utc);
    }

    public class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IStoreContext _storeContext;

        public WebHelper(IHttpContextAccessor httpContextAccessor, IStoreContext storeContext)
        {
            _httpContextAccessor = httpContextAccessor;
            _storeContext = storeContext;
        }

        public string GetCurrentIpAddress() => _httpContextAccessor.HttpContext?.Connection.RemoteIpAddress?.ToString() ?? string.Empty;

        /// <summary>
        /// useSsl is ignored and the request's own scheme is used; without a request, the current
        /// store's Url is read by blocking on the async call.
        /// </summary>
        public string GetStoreLocation(bool? useSsl = null)
        {
            var request = _httpContextAccessor.HttpContext?.Request;
            var location = request != null ? $"{request.Scheme}://{request.Host}{request.PathBase}" : _storeContext.GetCurrentStoreAsync().Result?.Url ?? string.Empty;
            return location.TrimEnd('/') + "/";
        }
    }
}
namespace Nop.Services.Messages
{
    public record NotifyData(string Type, string Message, bool Encode);

    /// <summary>Notifications kept in TempData until the next page shows them.</summary>
    public class NotificationService : INotificationService
    {
        public const string TempDataKey = "nop.notifications";

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ITempDataDictionaryFactory _tempDataDictionaryFactory;

        public NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory)
        {
            _httpContextAccessor = httpContextAccessor;
            _tempDataDictionaryFactory = tempDataDictionaryFactory;
        }

        private void Add(string type, string message, bool encode)
        {
            if (_httpContextAccessor.HttpContext == null)
                return;
            var tempData = _tempDataDictionaryFactory.GetTempData(_httpContextAccessor.HttpContext);
            var list = tempData.ContainsKey(TempDataKey) ? JsonConvert.DeserializeObject<List<NotifyData>>((string)tempData[TempDataKey]) : [];
            list.Add(new NotifyData(type, message, encode));
            tempData[TempDataKey] = JsonConvert.SerializeObject(list);
        }

        public void SuccessNotification(string message, bool encode = true) => Add("success", message, encode);

        public void WarningNotification(string message, bool encode = true) => Add("warning", message, encode);

        public void ErrorNotification(string message, bool encode = true) => Add("error", message, encode);

        /// <summary>
        /// Only the message is shown, whereas nopCommerce also writes the exception to its log
        /// here.
        /// </summary>
        public Task ErrorNotificationAsync(Exception exception)
        {
            ErrorNotification(exception.Message);
            return Task.CompletedTask;
        }
    }
}
namespace Nop.Services.Logging
{
    public class DefaultLogger : ILogger
    {
        private readonly Microsoft.Extensions.Logging.ILogger<DefaultLogger> _logger;

        public DefaultLogger(Microsoft.Extensions.Logging.ILogger<DefaultLogger> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Messages go to the Microsoft.Extensions.Logging logger and the customer is ignored,
        /// whereas nopCommerce stores log entries in its Log table.
        /// </summary>
        public Task WarningAsync(string message, Exception exception = null, Customer customer = null)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, exception, "{Message}", message);
            return Task.CompletedTask;
        }

        public Task ErrorAsync(string message, Exception exception = null, Customer customer = null)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogError(_logger, exception, "{Message}", message);
            return Task.CompletedTask;
        }
    }
}
namespace Nop.Services.Security
{
    /// <summary>No sign-in in the stand-in host: every permission is granted.</summary>
    public class PermissionService : IPermissionService
    {
        public Task<bool> AuthorizeAsync(string permissionSystemName) => Task.FromResult(true);
    }
}
namespace Nop.Services.ScheduleTasks
{
    public class ScheduleTaskService : IScheduleTaskService
    {
        private readonly IRepository<ScheduleTask> _taskRepository;

        public ScheduleTaskService(IRepository<ScheduleTask> taskRepository)
        {
            _taskRepository = taskRepository;
        }

        public Task<ScheduleTask> GetTaskByTypeAsync(string type) => _taskRepository.Table.Where(t => t.Type == type).FirstOrDefaultAsync();

        public async Task<IList<ScheduleTask>> GetAllTasksAsync() => await _taskRepository.Table.OrderBy(t => t.Id).ToListAsync();

        public Task InsertTaskAsync(ScheduleTask task) => _taskRepository.InsertAsync(task);

        public Task UpdateTaskAsync(ScheduleTask task) => _taskRepository.UpdateAsync(task);

        public Task DeleteTaskAsync(ScheduleTask task) => _taskRepository.DeleteAsync(task);
    }
}
namespace Nop.Services.Plugins
{
    /// <summary>The plugins the host loaded (one descriptor each).</summary>
    public class PluginService : IPluginService
    {
        private readonly IEnumerable<PluginDescriptor> _descriptors;

        public PluginService(IEnumerable<PluginDescriptor> descriptors)
        {
            _descriptors = descriptors;
        }

        public Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName, LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin =>
            Task.FromResult(_descriptors.FirstOrDefault(d => d.SystemName == systemName
                && (loadMode == LoadPluginsMode.All || d.Installed == (loadMode == LoadPluginsMode.InstalledOnly))));
    }
}
namespace Nop.Services.Payments
{
    /// <summary>A payment method of the host's configuration (section PaymentMethods: system name = friendly name).</summary>
    public class ConfiguredPaymentMethod : BasePlugin, IPaymentMethod { }

    public class PaymentPluginManager : IPaymentPluginManager
    {
        private readonly IConfiguration _configuration;

        public PaymentPluginManager(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public Task<IList<IPaymentMethod>> LoadAllPluginsAsync() =>
            Task.FromResult<IList<IPaymentMethod>>(_configuration.GetSection("PaymentMethods").GetChildren()
                .Select(method => (IPaymentMethod)new ConfiguredPaymentMethod { PluginDescriptor = new PluginDescriptor { SystemName = method.Key, FriendlyName = method.Value, Installed = true } })
                .ToList());

        public async Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName) =>
            (await LoadAllPluginsAsync()).FirstOrDefault(method => method.PluginDescriptor.SystemName.Equals(systemName, StringComparison.OrdinalIgnoreCase));
    }
}
