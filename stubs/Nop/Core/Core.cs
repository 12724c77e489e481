// Stand-in of the nopCommerce core library (Nop.Core): only the types and members the plugin calls.
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core
{
    /// <summary>
    /// Declares the nopCommerce core types a plugin builds against: entities, contexts, paging,
    /// caching, settings, engine, startup, events and HTTP defaults. EngineContext.Resolve first
    /// tries the current request's services, then falls back to the root provider the host sets.
    /// </summary>
    public abstract class BaseEntity { public int Id { get; set; } }
    public class NopException : Exception { public NopException(string message) : base(message) { } }

    public interface IStoreContext
    {
        Task<Domain.Stores.Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }
    public interface IWorkContext
    {
        Task<Domain.Customers.Customer> GetCurrentCustomerAsync();
        Task<Domain.Vendors.Vendor> GetCurrentVendorAsync();
    }

    public interface IPagedList<T> : IList<T>
    {
        int PageIndex { get; }
        int PageSize { get; }
        int TotalCount { get; }
        int TotalPages { get; }
    }
    /// <summary>Stand-in: one page of a source list.</summary>
    public class PagedList<T> : List<T>, IPagedList<T>
    {
        public PagedList(IList<T> source, int pageIndex, int pageSize, int? totalCount = null)
        {
            pageSize = Math.Max(pageSize, 1);
            TotalCount = totalCount ?? source.Count;
            PageIndex = pageIndex;
            PageSize = pageSize;
            TotalPages = (TotalCount + pageSize - 1) / pageSize;
            AddRange(totalCount != null ? source : source.Skip(pageIndex * pageSize).Take(pageSize));
        }
        public int PageIndex { get; }
        public int PageSize { get; }
        public int TotalCount { get; }
        public int TotalPages { get; }
    }

    public static class MimeTypes
    {
        public const string ApplicationJson = "application/json";
        public const string TextPlain = "text/plain";
    }
    public static class CommonHelper
    {
        public static string EnsureMaximumLength(string str, int maxLength, string postfix = null)
        {
            if (string.IsNullOrEmpty(str) || str.Length <= maxLength)
                return str;
            var take = maxLength - (postfix?.Length ?? 0);
            return take <= 0 ? str[..maxLength] : str[..take] + postfix;
        }
    }
}
namespace Nop.Core.Caching
{
    public class CacheKey
    {
        public CacheKey(string key, params string[] prefixes) { Key = key; Prefixes = [.. prefixes]; }
        public string Key { get; set; }
        public List<string> Prefixes { get; }
        /// <summary>
        /// Fixed at 60 here, while nopCommerce takes the default cache time from the app's cache
        /// configuration.
        /// </summary>
        public int CacheTime { get; set; } = 60;
    }
    public interface IStaticCacheManager
    {
        CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);
        Task<T> GetAsync<T>(CacheKey key, T defaultValue = default);
        Task SetAsync<T>(CacheKey key, T data);
        Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);
    }
    public interface ILocker
    {
        Task<bool> PerformActionWithLockAsync(string resource, TimeSpan expirationTime, Func<Task> action);
    }
}
namespace Nop.Core.Configuration
{
    public interface ISettings { }
}
namespace Nop.Core.Infrastructure
{
    public interface INopFileProvider
    {
        string MapPath(string path);
        string GetFileName(string path);
    }
    /// <summary>Stand-in of nopCommerce's engine: resolves services from the host's container.</summary>
    public class EngineContext
    {
        public static EngineContext Current { get; } = new();
        public IServiceProvider ServiceProvider { get; set; }
        public T Resolve<T>() where T : class =>
            (ServiceProvider.GetService<Microsoft.AspNetCore.Http.IHttpContextAccessor>()?.HttpContext?.RequestServices ?? ServiceProvider).GetRequiredService<T>();
    }
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }
}
namespace Nop.Core.Events
{
    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }
}
namespace Nop.Core.Http
{
    public static class NopHttpDefaults
    {
        public const string DefaultHttpClient = "default";
    }
}
