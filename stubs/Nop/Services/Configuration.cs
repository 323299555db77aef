// Stand-in for nopCommerce's settings, localization, languages, stores and logging services (the host
// program, on no registry here), storing their data in the store's database.
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Stores;
using Microsoft.Extensions.Logging;
using Nop.Data;

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task DeleteSettingsAsync(IList<Setting> settings);
        Task<IList<Setting>> GetAllSettingsAsync();
        Task ClearCacheAsync();
    }

    /// <summary>
    /// Settings are rows named "{settingsclass}.{property}" in lower case; a store's row overrides
    /// the row of store 0. Rows are read from the database on every load, so there is no cache to
    /// go stale; ClearCacheAsync drops what other services cached from settings.
    /// </summary>
    public class SettingService : ISettingService
    {
        private readonly IRepository<Setting> _settingRepository;
        private readonly Core.Caching.IStaticCacheManager _staticCacheManager;

        public SettingService(IRepository<Setting> settingRepository, Core.Caching.IStaticCacheManager staticCacheManager)
        {
            _settingRepository = settingRepository;
            _staticCacheManager = staticCacheManager;
        }

        private static string Key<T>(string propertyName) => $"{typeof(T).Name}.{propertyName}".ToLowerInvariant();

        private static string GetPropertyName<T, TPropType>(Expression<Func<T, TPropType>> keySelector) =>
            keySelector.Body is MemberExpression { Member: PropertyInfo property }
                ? property.Name
                : throw new ArgumentException($"Expression '{keySelector}' does not refer to a property.");

        private static IEnumerable<PropertyInfo> SettingProperties<T>() =>
            typeof(T).GetProperties().Where(property => property.CanRead && property.CanWrite);

        private static string ToValue(object value) => value switch
        {
            null => string.Empty,
            IEnumerable<string> list => string.Join(",", list),
            _ => TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value) ?? string.Empty
        };

        private static object FromValue(string value, Type type)
        {
            if (type == typeof(List<string>))
                return value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);
        }

        private async Task SetSettingAsync(string key, string value, int storeId)
        {
            var existing = (await _settingRepository.GetAllAsync(query => query.Where(setting => setting.Name == key && setting.StoreId == storeId))).FirstOrDefault();
            if (existing is null)
            {
                await _settingRepository.InsertAsync(new Setting { Name = key, Value = value, StoreId = storeId });
                return;
            }

            existing.Value = value;
            await _settingRepository.UpdateAsync(existing);
        }

        public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
        {
            var prefix = typeof(T).Name.ToLowerInvariant() + ".";
            var rows = await _settingRepository.GetAllAsync(query => query.Where(setting => setting.Name.StartsWith(prefix)
                && (setting.StoreId == 0 || setting.StoreId == storeId)));

            var settings = new T();
            foreach (var property in SettingProperties<T>())
            {
                var key = Key<T>(property.Name);
                var row = rows.FirstOrDefault(setting => setting.Name == key && setting.StoreId == storeId && storeId > 0)
                    ?? rows.FirstOrDefault(setting => setting.Name == key && setting.StoreId == 0);
                if (row is null)
                    continue;

                try
                {
                    property.SetValue(settings, FromValue(row.Value ?? string.Empty, property.PropertyType));
                }
                catch (Exception exception) when (exception is NotSupportedException or FormatException or ArgumentException)
                {
                    // A value that does not convert keeps the class default.
                }
            }

            return settings;
        }

        public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in SettingProperties<T>())
                await SetSettingAsync(Key<T>(property.Name), ToValue(property.GetValue(settings)), storeId);

            await ClearCacheAsync();
        }

        public async Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            await SetSettingAsync(Key<T>(GetPropertyName(keySelector)), ToValue(keySelector.Compile()(settings)), storeId);
            if (clearCache)
                await ClearCacheAsync();
        }

        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
            {
                await SaveSettingAsync(settings, keySelector, storeId, clearCache);
                return;
            }

            // Unchecked override for a store: its own row goes, so store 0's value applies again.
            var key = Key<T>(GetPropertyName(keySelector));
            await _settingRepository.DeleteAsync(setting => setting.Name == key && setting.StoreId == storeId);
            if (clearCache)
                await ClearCacheAsync();
        }

        public async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
        {
            var key = Key<T>(GetPropertyName(keySelector));
            return (await _settingRepository.GetAllAsync(query => query.Where(setting => setting.Name == key && setting.StoreId == storeId))).Count > 0;
        }

        public async Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var prefix = typeof(T).Name.ToLowerInvariant() + ".";
            await _settingRepository.DeleteAsync(setting => setting.Name.StartsWith(prefix));
            await ClearCacheAsync();
        }

        public async Task DeleteSettingsAsync(IList<Setting> settings)
        {
            await _settingRepository.DeleteAsync(settings);
            await ClearCacheAsync();
        }

        public async Task<IList<Setting>> GetAllSettingsAsync() =>
            await _settingRepository.GetAllAsync(query => query.OrderBy(setting => setting.Name).ThenBy(setting => setting.StoreId));

        public async Task ClearCacheAsync() => await _staticCacheManager.ClearAsync();
    }
}

namespace Nop.Services.Localization
{
    public interface ILanguageService
    {
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
        Task<Language> GetLanguageByIdAsync(int languageId);
    }

    public class LanguageService : ILanguageService
    {
        private readonly IRepository<Language> _languageRepository;

        public LanguageService(IRepository<Language> languageRepository)
        {
            _languageRepository = languageRepository;
        }

        /// <summary>
        /// storeId is ignored here, unlike nopCommerce, which limits the list to languages mapped
        /// to that store.
        /// </summary>
        public async Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0) =>
            await _languageRepository.GetAllAsync(query => query.Where(language => showHidden || language.Published)
                .OrderBy(language => language.DisplayOrder).ThenBy(language => language.Id));

        public async Task<Language> GetLanguageByIdAsync(int languageId) => await _languageRepository.GetByIdAsync(languageId);
    }

    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false);
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);
    }

    /// <summary>Locale resources by name (case-insensitive) and language, in the LocaleStringResource table.</summary>
    public class LocalizationService : ILocalizationService
    {
        private readonly ILanguageService _languageService;
        private readonly Logging.ILogger _logger;
        private readonly IRepository<LocaleStringResource> _resourceRepository;
        private readonly IWorkContext _workContext;

        public LocalizationService(ILanguageService languageService, Logging.ILogger logger,
            IRepository<LocaleStringResource> resourceRepository, IWorkContext workContext)
        {
            _languageService = languageService;
            _logger = logger;
            _resourceRepository = resourceRepository;
            _workContext = workContext;
        }

        public async Task<string> GetResourceAsync(string resourceKey) =>
            await GetResourceAsync(resourceKey, (await _workContext.GetWorkingLanguageAsync())?.Id ?? 0);

        public async Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false)
        {
            var key = (resourceKey ?? string.Empty).Trim().ToLowerInvariant();
            var resource = (await _resourceRepository.GetAllAsync(query => query
                .Where(resource => resource.LanguageId == languageId && resource.ResourceName.ToLower() == key)
                .Take(1))).FirstOrDefault();
            if (resource is not null)
                return resource.ResourceValue;

            if (logIfNotFound)
                await _logger.WarningAsync($"Resource string ({key}) is not found. Language ID = {languageId}");

            if (!string.IsNullOrEmpty(defaultValue))
                return defaultValue;

            return returnEmptyIfNotFound ? string.Empty : key;
        }

        public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
        {
            var languageIds = languageId.HasValue
                ? new List<int> { languageId.Value }
                : (await _languageService.GetAllLanguagesAsync(true)).Select(language => language.Id).ToList();

            foreach (var id in languageIds)
            {
                var existing = (await _resourceRepository.GetAllAsync(query => query.Where(resource => resource.LanguageId == id)))
                    .GroupBy(resource => resource.ResourceName.ToLowerInvariant())
                    .ToDictionary(group => group.Key, group => group.First());

                foreach (var (name, value) in resources)
                {
                    if (existing.TryGetValue(name.ToLowerInvariant(), out var resource))
                    {
                        resource.ResourceValue = value;
                        await _resourceRepository.UpdateAsync(resource);
                    }
                    else
                    {
                        await _resourceRepository.InsertAsync(new LocaleStringResource { LanguageId = id, ResourceName = name, ResourceValue = value });
                    }
                }
            }
        }

        public async Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
        {
            var prefix = resourceNamePrefix.ToLowerInvariant();
            await _resourceRepository.DeleteAsync(resource => (!languageId.HasValue || resource.LanguageId == languageId.Value)
                && resource.ResourceName.ToLower().StartsWith(prefix));
        }
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<IList<Store>> GetAllStoresAsync();
        Task<Store> GetStoreByIdAsync(int storeId);
    }

    public class StoreService : IStoreService
    {
        private readonly IRepository<Store> _storeRepository;

        public StoreService(IRepository<Store> storeRepository)
        {
            _storeRepository = storeRepository;
        }

        public async Task<IList<Store>> GetAllStoresAsync() =>
            await _storeRepository.GetAllAsync(query => query.OrderBy(store => store.DisplayOrder).ThenBy(store => store.Id));

        public async Task<Store> GetStoreByIdAsync(int storeId) => await _storeRepository.GetByIdAsync(storeId);
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task InformationAsync(string message, Exception exception = null);
        Task WarningAsync(string message, Exception exception = null);
        Task ErrorAsync(string message, Exception exception = null);
    }

    /// <summary>Writes log entries to the Log table and to the console log.</summary>
    public class DefaultLogger : ILogger
    {
        private readonly IRepository<Log> _logRepository;
        private readonly Microsoft.Extensions.Logging.ILogger<DefaultLogger> _consoleLogger;

        public DefaultLogger(IRepository<Log> logRepository, Microsoft.Extensions.Logging.ILogger<DefaultLogger> consoleLogger)
        {
            _logRepository = logRepository;
            _consoleLogger = consoleLogger;
        }

        /// <summary>
        /// Unlike nopCommerce's DefaultLogger, this stub records no IP address, customer or page
        /// URL with the entry.
        /// </summary>
        private async Task InsertLogAsync(int level, string message, Exception exception)
        {
            _consoleLogger.Log(level >= 40 ? Microsoft.Extensions.Logging.LogLevel.Error : level >= 30
                ? Microsoft.Extensions.Logging.LogLevel.Warning : Microsoft.Extensions.Logging.LogLevel.Information, exception, "{Message}", message);
            await _logRepository.InsertAsync(new Log
            {
                LogLevelId = level,
                ShortMessage = message,
                FullMessage = exception?.ToString() ?? string.Empty,
                CreatedOnUtc = DateTime.UtcNow
            });
        }

        public Task InformationAsync(string message, Exception exception = null) => InsertLogAsync(20, message, exception);

        public Task WarningAsync(string message, Exception exception = null) => InsertLogAsync(30, message, exception);

        public Task ErrorAsync(string message, Exception exception = null) => InsertLogAsync(40, message, exception);
    }
}
