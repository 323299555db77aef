// Stand-in for nopCommerce's Nop.Core (the host program, on no registry here): only the types and
// members the plug-in names, written from its calls, plus what the stand-in host needs to run them.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core
{
    /// <summary>Base class of every stored entity; Id is the identity key.</summary>
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    public interface IPagedList<T> : IList<T>
    {
        int TotalCount { get; }
    }

    /// <summary>One page of a list, with the total count of the whole list.</summary>
    public class PagedList<T> : List<T>, IPagedList<T>
    {
        public PagedList(IList<T> source, int pageIndex, int pageSize, int? totalCount = null)
        {
            pageSize = Math.Max(pageSize, 1);
            TotalCount = totalCount ?? source.Count;
            AddRange(totalCount.HasValue ? source : source.Skip(Math.Max(pageIndex, 0) * pageSize).Take(pageSize));
        }

        public int TotalCount { get; }
    }

    public interface IStoreContext
    {
        Task<Domain.Stores.Store> GetCurrentStoreAsync();

        /// <summary>0 while there is a single store; else the store the admin chose (0 = all stores).</summary>
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    public interface IWorkContext
    {
        Task<Domain.Customers.Customer> GetCurrentCustomerAsync();
        Task<Domain.Localization.Language> GetWorkingLanguageAsync();
        Task SetWorkingLanguageAsync(Domain.Localization.Language language);
        Task<Domain.Directory.Currency> GetWorkingCurrencyAsync();
    }

    public interface IWebHelper
    {
        /// <summary>Store location with a trailing slash, e.g. http://127.0.0.1:5000/</summary>
        string GetStoreLocation(bool? useSsl = null);
        string GetCurrentIpAddress();
    }
}

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        public CacheKey(string key, params string[] prefixes)
        {
            Key = key;
            Prefixes = prefixes.ToList();
        }

        public string Key { get; protected set; }
        public List<string> Prefixes { get; protected set; }
        public int CacheTime { get; set; } = 60;
    }

    public interface ICacheKeyService
    {
        CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
    }

    public interface IStaticCacheManager : ICacheKeyService
    {
        Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);
        Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);
        Task ClearAsync();
    }

    /// <summary>In-memory cache shared by the whole application, entries expire after CacheTime minutes.</summary>
    public class MemoryCacheManager : IStaticCacheManager
    {
        private readonly ConcurrentDictionary<string, (DateTime ExpiresUtc, object Value)> _entries = new(StringComparer.OrdinalIgnoreCase);

        public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            var key = cacheKeyParameters.Length == 0 ? cacheKey.Key : string.Format(cacheKey.Key, cacheKeyParameters);
            return new CacheKey(key, cacheKey.Prefixes.ToArray()) { CacheTime = cacheKey.CacheTime };
        }

        public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
        {
            if (_entries.TryGetValue(key.Key, out var entry) && entry.ExpiresUtc > DateTime.UtcNow)
                return (T)entry.Value;

            var value = await acquire();
            if (value is not null && key.CacheTime > 0)
                _entries[key.Key] = (DateTime.UtcNow.AddMinutes(key.CacheTime), value);

            return value;
        }

        public Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
        {
            prefix = prefixParameters.Length == 0 ? prefix : string.Format(prefix, prefixParameters);
            foreach (var key in _entries.Keys.Where(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                _entries.TryRemove(key, out _);

            return Task.CompletedTask;
        }

        public Task ClearAsync()
        {
            _entries.Clear();
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Core.Configuration
{
    /// <summary>Marks a class whose properties are stored as settings.</summary>
    public interface ISettings
    {
    }

    /// <summary>A section of the application settings.</summary>
    public interface IConfig
    {
    }

    public class CommonConfig : IConfig
    {
        /// <summary>Host-wide rate limiter permits per window; 0 leaves the host's limiter off.</summary>
        public int PermitLimit { get; set; }
    }

    public class AppSettings
    {
        private readonly Dictionary<Type, IConfig> _configs = new();

        public AppSettings(IConfiguration configuration = null)
        {
            var common = new CommonConfig();
            configuration?.GetSection(nameof(CommonConfig)).Bind(common);
            _configs[typeof(CommonConfig)] = common;
        }

        public TConfig Get<TConfig>() where TConfig : class, IConfig =>
            _configs.TryGetValue(typeof(TConfig), out var config) ? (TConfig)config : throw new NopException($"No configuration with type '{typeof(TConfig)}' found");
    }
}

namespace Nop.Core.Infrastructure
{
    /// <summary>Holds one instance of T for the whole application.</summary>
    public class Singleton<T>
    {
        public static T Instance { get; set; }
    }

    /// <summary>A plug-in's start-up: services, then its part of the request pipeline.</summary>
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }
}

namespace Nop.Core
{
    public class NopException : Exception
    {
        public NopException(string message) : base(message)
        {
        }
    }
}
