// Stand-in for nopCommerce's messages, security, scheduled task, plug-in, event and helper services
// (the host program, on no registry here), working on the store's database.
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Plugins;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Security;
using Nop.Data;
using Nop.Data.Mapping;
using Nop.Services.Customers;

namespace Nop.Services.Messages
{
    public interface IEmailAccountService
    {
        Task<IList<EmailAccount>> GetAllEmailAccountsAsync();
    }

    public class EmailAccountService : IEmailAccountService
    {
        private readonly IRepository<EmailAccount> _emailAccountRepository;

        public EmailAccountService(IRepository<EmailAccount> emailAccountRepository)
        {
            _emailAccountRepository = emailAccountRepository;
        }

        public async Task<IList<EmailAccount>> GetAllEmailAccountsAsync() =>
            await _emailAccountRepository.GetAllAsync(query => query.OrderBy(account => account.Id));
    }

    public interface IQueuedEmailService
    {
        Task InsertQueuedEmailAsync(QueuedEmail queuedEmail);
    }

    /// <summary>Queues e-mails in the QueuedEmail table; the stand-in has no mail sender.</summary>
    public class QueuedEmailService : IQueuedEmailService
    {
        private readonly IRepository<QueuedEmail> _queuedEmailRepository;

        public QueuedEmailService(IRepository<QueuedEmail> queuedEmailRepository)
        {
            _queuedEmailRepository = queuedEmailRepository;
        }

        public async Task InsertQueuedEmailAsync(QueuedEmail queuedEmail) => await _queuedEmailRepository.InsertAsync(queuedEmail);
    }

    public enum NotifyType
    {
        Success,
        Warning,
        Error
    }

    public record NotifyData(NotifyType Type, string Message);

    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void WarningNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
    }

    /// <summary>Keeps notifications in TempData until the next page shows them.</summary>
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

        private void Prepare(NotifyType type, string message, bool encode)
        {
            if (_httpContextAccessor.HttpContext is not { } httpContext)
                return;

            var tempData = _tempDataDictionaryFactory.GetTempData(httpContext);
            var messages = tempData.TryGetValue(TempDataKey, out var stored) && stored is string json
                ? JsonSerializer.Deserialize<List<NotifyData>>(json)
                : new List<NotifyData>();
            messages.Add(new NotifyData(type, encode ? System.Net.WebUtility.HtmlEncode(message) : message));
            tempData[TempDataKey] = JsonSerializer.Serialize(messages);
        }

        public void SuccessNotification(string message, bool encode = true) => Prepare(NotifyType.Success, message, encode);

        public void WarningNotification(string message, bool encode = true) => Prepare(NotifyType.Warning, message, encode);

        public void ErrorNotification(string message, bool encode = true) => Prepare(NotifyType.Error, message, encode);
    }
}

namespace Nop.Services.Security
{
    public class PermissionConfig
    {
        public PermissionConfig(string name, string systemName, string category, params string[] defaultCustomerRoles)
        {
            Name = name;
            SystemName = systemName;
            Category = category;
            DefaultCustomerRoles = defaultCustomerRoles;
        }

        public string Name { get; }
        public string SystemName { get; }
        public string Category { get; }
        public string[] DefaultCustomerRoles { get; }
    }

    /// <summary>The permissions a plug-in brings, with the roles they are granted to by default.</summary>
    public interface IPermissionConfigManager
    {
        IList<PermissionConfig> AllConfigs { get; }
    }

    public interface IPermissionService
    {
        Task InsertPermissionsAsync();
        Task DeletePermissionAsync(string permissionSystemName);
        Task<bool> AuthorizeAsync(string permissionSystemName);
        Task<bool> AuthorizeAsync(string permissionSystemName, Customer customer);
    }

    public class PermissionService : IPermissionService
    {
        private readonly ICustomerService _customerService;
        private readonly IRepository<PermissionRecord> _permissionRepository;
        private readonly IWorkContext _workContext;

        public PermissionService(ICustomerService customerService, IRepository<PermissionRecord> permissionRepository, IWorkContext workContext)
        {
            _customerService = customerService;
            _permissionRepository = permissionRepository;
            _workContext = workContext;
        }

        /// <summary>Inserts the permissions of every <see cref="IPermissionConfigManager"/> that are not there yet.</summary>
        public async Task InsertPermissionsAsync()
        {
            var existing = (await _permissionRepository.GetAllAsync()).Select(record => record.SystemName).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var type in TypeFinder.FindClassesOfType<IPermissionConfigManager>())
            {
                var manager = (IPermissionConfigManager)Activator.CreateInstance(type)!;
                foreach (var config in manager.AllConfigs.Where(config => existing.Add(config.SystemName)))
                {
                    await _permissionRepository.InsertAsync(new PermissionRecord
                    {
                        Name = config.Name,
                        SystemName = config.SystemName,
                        Category = config.Category,
                        CustomerRoleNames = string.Join(",", config.DefaultCustomerRoles)
                    });
                }
            }
        }

        public async Task DeletePermissionAsync(string permissionSystemName) =>
            await _permissionRepository.DeleteAsync(record => record.SystemName == permissionSystemName);

        public async Task<bool> AuthorizeAsync(string permissionSystemName) =>
            await AuthorizeAsync(permissionSystemName, await _workContext.GetCurrentCustomerAsync());

        public async Task<bool> AuthorizeAsync(string permissionSystemName, Customer customer)
        {
            var record = (await _permissionRepository.GetAllAsync(query => query.Where(record => record.SystemName == permissionSystemName))).FirstOrDefault();
            if (record is null || customer is null)
                return false;

            foreach (var role in (record.CustomerRoleNames ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (await _customerService.IsInCustomerRoleAsync(customer, role))
                    return true;
            }

            return false;
        }
    }

    public interface IEncryptionService
    {
        string EncryptText(string plainText, string encryptionPrivateKey = "");
        string DecryptText(string cipherText, string encryptionPrivateKey = "");
    }

    /// <summary>AES with the key of <see cref="SecuritySettings"/> (or the one given); a random IV heads the cipher text.</summary>
    public class EncryptionService : IEncryptionService
    {
        private readonly SecuritySettings _securitySettings;

        public EncryptionService(SecuritySettings securitySettings)
        {
            _securitySettings = securitySettings;
        }

        private Aes CreateAes(string encryptionPrivateKey)
        {
            var key = string.IsNullOrEmpty(encryptionPrivateKey) ? _securitySettings.EncryptionKey : encryptionPrivateKey;
            if (string.IsNullOrEmpty(key))
                throw new NopException("No encryption key is set");

            var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
            return aes;
        }

        public string EncryptText(string plainText, string encryptionPrivateKey = "")
        {
            if (string.IsNullOrEmpty(plainText))
                return plainText;

            using var aes = CreateAes(encryptionPrivateKey);
            aes.GenerateIV();
            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
            return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
        }

        public string DecryptText(string cipherText, string encryptionPrivateKey = "")
        {
            if (string.IsNullOrEmpty(cipherText))
                return cipherText;

            using var aes = CreateAes(encryptionPrivateKey);
            var bytes = Convert.FromBase64String(cipherText);
            return Encoding.UTF8.GetString(aes.DecryptCbc(bytes[16..], bytes[..16]));
        }
    }
}

namespace Nop.Services.ScheduleTasks
{
    /// <summary>The work of a scheduled task.</summary>
    public interface IScheduleTask
    {
        Task ExecuteAsync();
    }

    public interface IScheduleTaskService
    {
        Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false);
        Task<ScheduleTask> GetTaskByIdAsync(int taskId);
        Task<ScheduleTask> GetTaskByTypeAsync(string type);
        Task InsertTaskAsync(ScheduleTask task);
        Task UpdateTaskAsync(ScheduleTask task);
        Task DeleteTaskAsync(ScheduleTask task);
    }

    public class ScheduleTaskService : IScheduleTaskService
    {
        private readonly IRepository<ScheduleTask> _taskRepository;

        public ScheduleTaskService(IRepository<ScheduleTask> taskRepository)
        {
            _taskRepository = taskRepository;
        }

        public async Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false) =>
            await _taskRepository.GetAllAsync(query => query.Where(task => showHidden || task.Enabled).OrderByDescending(task => task.Seconds));

        public async Task<ScheduleTask> GetTaskByIdAsync(int taskId) => await _taskRepository.GetByIdAsync(taskId);

        public async Task<ScheduleTask> GetTaskByTypeAsync(string type) => string.IsNullOrWhiteSpace(type)
            ? null
            : (await _taskRepository.GetAllAsync(query => query.Where(task => task.Type == type))).FirstOrDefault();

        public async Task InsertTaskAsync(ScheduleTask task) => await _taskRepository.InsertAsync(task);

        public async Task UpdateTaskAsync(ScheduleTask task) => await _taskRepository.UpdateAsync(task);

        public async Task DeleteTaskAsync(ScheduleTask task) => await _taskRepository.DeleteAsync(task);
    }

    /// <summary>Runs a task now: resolves its Type in a new scope and calls ExecuteAsync.</summary>
    public class ScheduleTaskRunner
    {
        private readonly IServiceScopeFactory _scopeFactory;

        public ScheduleTaskRunner(IServiceScopeFactory scopeFactory)
        {
            _scopeFactory = scopeFactory;
        }

        /// <summary>
        /// Unlike nopCommerce's runner, this one writes no start, end or success time back to the
        /// task and catches and logs nothing, so an exception from the task's ExecuteAsync reaches
        /// the caller.
        /// </summary>
        public async Task ExecuteAsync(ScheduleTask task)
        {
            using var scope = _scopeFactory.CreateScope();
            var type = Type.GetType(task.Type, throwOnError: true)!;
            var instance = (IScheduleTask)ActivatorUtilities.CreateInstance(scope.ServiceProvider, type);
            await instance.ExecuteAsync();
        }
    }
}

namespace Nop.Services.Plugins
{
    public interface IPlugin
    {
        string GetConfigurationPageUrl();
        PluginDescriptor PluginDescriptor { get; set; }
        Task InstallAsync();
        Task UninstallAsync();
        Task UpdateAsync(string currentVersion, string targetVersion);
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual string GetConfigurationPageUrl() => null;
        public virtual PluginDescriptor PluginDescriptor { get; set; }
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }

    /// <summary>What the plug-in's plugin.json says, plus where the stand-in found its classes.</summary>
    public class PluginDescriptor
    {
        public string Group { get; set; }
        public string FriendlyName { get; set; }
        public string SystemName { get; set; }
        public string Version { get; set; }
        public bool Installed { get; set; }
        public string InstalledVersion { get; set; }

        [System.Text.Json.Serialization.JsonIgnore]
        public Assembly ReferencedAssembly { get; set; }

        [System.Text.Json.Serialization.JsonIgnore]
        public Type PluginType { get; set; }

        /// <summary>Reads plugin.json beside the plug-in's assembly.</summary>
        public static PluginDescriptor Load(Assembly assembly)
        {
            var path = Path.Combine(Path.GetDirectoryName(assembly.Location)!, "plugin.json");
            var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(path))!;
            descriptor.ReferencedAssembly = assembly;
            descriptor.PluginType = assembly.GetTypes().First(type => typeof(IPlugin).IsAssignableFrom(type) && !type.IsAbstract);
            return descriptor;
        }
    }

    public enum LoadPluginsMode
    {
        All,
        InstalledOnly,
        NotInstalledOnly
    }

    public interface IPluginService
    {
        Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName, LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin;
        Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly);
        TPlugin CreateInstance<TPlugin>(PluginDescriptor descriptor, IServiceProvider services) where TPlugin : class, IPlugin;
    }

    /// <summary>The plug-ins the host was started with; installed ones are rows of InstalledPlugin.</summary>
    public class PluginService : IPluginService
    {
        private readonly IRepository<InstalledPlugin> _installedPluginRepository;
        private readonly IReadOnlyList<PluginDescriptor> _descriptors;

        public PluginService(IRepository<InstalledPlugin> installedPluginRepository, IReadOnlyList<PluginDescriptor> descriptors)
        {
            _installedPluginRepository = installedPluginRepository;
            _descriptors = descriptors;
        }

        public async Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly)
        {
            var installed = (await _installedPluginRepository.GetAllAsync()).ToDictionary(plugin => plugin.SystemName, plugin => plugin.Version, StringComparer.OrdinalIgnoreCase);
            foreach (var descriptor in _descriptors)
            {
                descriptor.Installed = installed.TryGetValue(descriptor.SystemName, out var version);
                descriptor.InstalledVersion = version;
            }

            return _descriptors.Where(descriptor => loadMode == LoadPluginsMode.All
                || descriptor.Installed == (loadMode == LoadPluginsMode.InstalledOnly)).ToList();
        }

        public async Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName, LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin =>
            (await GetPluginDescriptorsAsync(loadMode)).FirstOrDefault(descriptor => descriptor.SystemName.Equals(systemName, StringComparison.OrdinalIgnoreCase)
                && typeof(TPlugin).IsAssignableFrom(descriptor.PluginType));

        public TPlugin CreateInstance<TPlugin>(PluginDescriptor descriptor, IServiceProvider services) where TPlugin : class, IPlugin
        {
            var plugin = ActivatorUtilities.CreateInstance(services, descriptor.PluginType) as TPlugin;
            if (plugin != null)
                plugin.PluginDescriptor = descriptor;
            return plugin;
        }
    }

    public interface IPluginManager<TPlugin> where TPlugin : class, IPlugin
    {
        Task<TPlugin> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0);
        Task<IList<TPlugin>> LoadAllPluginsAsync(Customer customer = null, int storeId = 0);
    }

    /// <summary>Instances of the installed plug-ins of type TPlugin.</summary>
    public class PluginManager<TPlugin> : IPluginManager<TPlugin> where TPlugin : class, IPlugin
    {
        private readonly IPluginService _pluginService;
        private readonly IServiceProvider _services;

        public PluginManager(IPluginService pluginService, IServiceProvider services)
        {
            _pluginService = pluginService;
            _services = services;
        }

        /// <summary>
        /// The customer and storeId arguments are ignored here; nopCommerce filters the loaded
        /// plug-ins by the customer's roles and the store's limits.
        /// </summary>
        public async Task<IList<TPlugin>> LoadAllPluginsAsync(Customer customer = null, int storeId = 0) =>
            (await _pluginService.GetPluginDescriptorsAsync())
                .Where(descriptor => typeof(TPlugin).IsAssignableFrom(descriptor.PluginType))
                .Select(descriptor => _pluginService.CreateInstance<TPlugin>(descriptor, _services)).ToList();

        /// <summary>
        /// Here too the customer and storeId are ignored, so any installed plug-in of TPlugin with
        /// a matching system name is returned, whereas nopCommerce would leave out one the customer
        /// or store may not use.
        /// </summary>
        public async Task<TPlugin> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0) =>
            await _pluginService.GetPluginDescriptorBySystemNameAsync<TPlugin>(systemName) is { } descriptor
                ? _pluginService.CreateInstance<TPlugin>(descriptor, _services)
                : null;
    }
}

namespace Nop.Services.Cms
{
    public interface IWidgetPlugin : Plugins.IPlugin
    {
        Task<IList<string>> GetWidgetZonesAsync();
        Type GetWidgetViewComponent(string widgetZone);
        bool HideInWidgetList { get; }
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }

    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }

    /// <summary>Hands an event to every registered <see cref="IConsumer{T}"/> of its type.</summary>
    public class EventPublisher : IEventPublisher
    {
        private readonly IServiceProvider _services;

        public EventPublisher(IServiceProvider services)
        {
            _services = services;
        }

        /// <summary>
        /// Consumers run one after another, and an exception from one stops the rest and reaches
        /// the caller; nopCommerce catches and logs each consumer's exception and goes on to the
        /// next.
        /// </summary>
        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            foreach (var consumer in _services.GetServices<IConsumer<TEvent>>())
                await consumer.HandleEventAsync(@event);
        }
    }
}

namespace Nop.Services.Helpers
{
    public interface IDateTimeHelper
    {
        Task<TimeZoneInfo> GetCurrentTimeZoneAsync();
        DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone);
        Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);
    }

    /// <summary>The user's time zone is the store's: the machine's local zone.</summary>
    public class DateTimeHelper : IDateTimeHelper
    {
        /// <summary>
        /// Always gives the machine's local zone; nopCommerce gives the customer's chosen zone when
        /// customers may set one, and otherwise the store's configured default zone.
        /// </summary>
        public Task<TimeZoneInfo> GetCurrentTimeZoneAsync() => Task.FromResult(TimeZoneInfo.Local);

        public DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone) =>
            sourceTimeZone.IsInvalidTime(dt) ? dt : TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), sourceTimeZone);

        public async Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind)
        {
            dt = DateTime.SpecifyKind(dt, sourceDateTimeKind);
            return sourceDateTimeKind == DateTimeKind.Local
                ? dt
                : TimeZoneInfo.ConvertTimeFromUtc(dt.ToUniversalTime(), await GetCurrentTimeZoneAsync());
        }
    }
}
