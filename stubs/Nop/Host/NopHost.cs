// Stand-in for the part of nopCommerce (the host program, on no registry here) that runs a plug-in:
// services, type scans, database creation, plug-in install / update / uninstall, the request
// pipeline, widget zones and the admin menu.
using System.Reflection;
using System.Security.Cryptography;
using FluentValidation;
using FluentValidation.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Plugins;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Topics;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Mapping;
using Nop.Data.Migrations;
using Nop.Services.Catalog;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Nop.Services.Topics;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Menu;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Web.Framework
{
    public static class NopHost
    {
        private static readonly List<INopStartup> _startups = new();

        /// <summary>
        /// Registers the stand-in's services and the plug-ins' own: their startups, consumers,
        /// settings, validators and controllers.
        /// </summary>
        public static WebApplicationBuilder AddNopHost(this WebApplicationBuilder builder, string connectionString, params Assembly[] pluginAssemblies)
        {
            var services = builder.Services;
            Singleton<AppSettings>.Instance = new AppSettings(builder.Configuration);
            var descriptors = pluginAssemblies.Select(PluginDescriptor.Load).ToList();

            services.AddHttpContextAccessor();
            services.AddHttpClient();
            services.AddRateLimiter(_ => { });
            var mvc = services.AddControllersWithViews();
            foreach (var assembly in pluginAssemblies.Append(typeof(NopHost).Assembly))
            {
                if (!mvc.PartManager.ApplicationParts.Any(part => part is Microsoft.AspNetCore.Mvc.ApplicationParts.AssemblyPart assemblyPart && assemblyPart.Assembly == assembly))
                    mvc.AddApplicationPart(assembly);
            }

            services.AddFluentValidationAutoValidation();
            services.AddValidatorsFromAssemblies(pluginAssemblies);

            services.AddSingleton<INopDataProvider>(new SqliteNopDataProvider(connectionString));
            services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
            services.AddSingleton<IReadOnlyList<PluginDescriptor>>(descriptors);
            services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
            services.AddScoped<IMigrationManager, MigrationManager>();
            services.AddScoped<IWorkContext, WebWorkContext>();
            services.AddScoped<IStoreContext, WebStoreContext>();
            services.AddScoped<IWebHelper, WebHelper>();
            services.AddScoped<ISettingService, SettingService>();
            services.AddScoped<ILanguageService, LanguageService>();
            services.AddScoped<ILocalizationService, LocalizationService>();
            services.AddScoped<IStoreService, StoreService>();
            services.AddScoped<ILogger, DefaultLogger>();
            services.AddScoped<IProductService, ProductService>();
            services.AddScoped<ICategoryService, CategoryService>();
            services.AddScoped<IPriceCalculationService, PriceCalculationService>();
            services.AddScoped<IPriceFormatter, PriceFormatter>();
            services.AddScoped<ICurrencyService, CurrencyService>();
            services.AddScoped<IPictureService, PictureService>();
            services.AddScoped<IUrlRecordService, UrlRecordService>();
            services.AddScoped<ITopicService, TopicService>();
            services.AddScoped<ICustomerService, CustomerService>();
            services.AddScoped<IEmailAccountService, EmailAccountService>();
            services.AddScoped<IQueuedEmailService, QueuedEmailService>();
            services.AddScoped<INotificationService, NotificationService>();
            services.AddScoped<IPermissionService, PermissionService>();
            services.AddScoped<IEncryptionService, EncryptionService>();
            services.AddScoped<IScheduleTaskService, ScheduleTaskService>();
            services.AddScoped<ScheduleTaskRunner>();
            services.AddScoped<IPluginService, PluginService>();
            services.AddScoped(typeof(IPluginManager<>), typeof(PluginManager<>));
            services.AddScoped<IEventPublisher, EventPublisher>();
            services.AddScoped<IDateTimeHelper, DateTimeHelper>();
            services.AddScoped<PluginInstaller>();
            services.AddScoped<AdminMenuBuilder>();
            services.AddScoped<WidgetZoneService>();
            AddSettings<LocalizationSettings>(services);
            AddSettings<SecuritySettings>(services);
            AddSettings<WidgetSettings>(services);

            foreach (var descriptor in descriptors)
                services.AddScoped(descriptor.PluginType);

            foreach (var type in TypeFinder.FindClassesOfType(typeof(IConsumer<>), pluginAssemblies))
            {
                foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                    services.AddScoped(consumer, type);
            }

            foreach (var type in TypeFinder.FindClassesOfType(typeof(ISettings), pluginAssemblies))
                typeof(NopHost).GetMethod(nameof(AddSettings), BindingFlags.NonPublic | BindingFlags.Static)!.MakeGenericMethod(type).Invoke(null, [services]);

            _startups.Clear();
            // Only the plug-in assemblies are scanned for startups here, whereas the host also
            // runs its own startups, whose registrations this method makes directly above.
            _startups.AddRange(TypeFinder.FindClassesOfType(typeof(INopStartup), pluginAssemblies)
                .Select(type => (INopStartup)Activator.CreateInstance(type)!).OrderBy(startup => startup.Order));
            foreach (var startup in _startups)
                startup.ConfigureServices(services, builder.Configuration);

            return builder;
        }

        private static void AddSettings<TSettings>(IServiceCollection services) where TSettings : class, ISettings, new() =>
            services.AddScoped(provider => provider.GetRequiredService<ISettingService>()
                .LoadSettingAsync<TSettings>(provider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult()?.Id ?? 0)
                .GetAwaiter().GetResult());

        /// <summary>
        /// Creates and seeds the database on first start, installs or updates the plug-ins, then
        /// builds the pipeline: routing, the plug-ins' Configure, their routes, admin and storefront routes.
        /// </summary>
        public static async Task UseNopHostAsync(this WebApplication app, Func<IServiceProvider, Task> seedAsync)
        {
            ServiceLocator.HttpContextAccessor = app.Services.GetRequiredService<IHttpContextAccessor>();

            using (var scope = app.Services.CreateScope())
            {
                var services = scope.ServiceProvider;
                var dataProvider = services.GetRequiredService<INopDataProvider>();
                // Tables are created here, and seeding runs on a start that finds no store,
                // whereas the host creates and fills its database from its installation page.
                CreateHostTables(dataProvider);
                if (!dataProvider.GetTable<Store>().Any())
                {
                    dataProvider.InsertEntity(new Setting
                    {
                        Name = $"{nameof(SecuritySettings)}.{nameof(SecuritySettings.EncryptionKey)}".ToLowerInvariant(),
                        Value = Convert.ToHexString(RandomNumberGenerator.GetBytes(16))
                    });
                    await seedAsync(services);
                }

                await services.GetRequiredService<PluginInstaller>().InstallOrUpdateAllAsync();
            }

            app.UseStaticFiles();
            app.UseRouting();
            foreach (var startup in _startups)
                startup.Configure(app);

            foreach (var provider in TypeFinder.FindClassesOfType(typeof(IRouteProvider), app.Services.GetRequiredService<IReadOnlyList<PluginDescriptor>>()
                    .Select(descriptor => descriptor.ReferencedAssembly)).Select(type => (IRouteProvider)Activator.CreateInstance(type)!)
                .OrderByDescending(provider => provider.Priority))
            {
                provider.RegisterRoutes(app);
            }

            app.MapControllerRoute("areaRoute", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
            app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
            app.MapControllerRoute("product", "{sename}", new { controller = "Product", action = "ProductDetails" });
        }

        private static void CreateHostTables(INopDataProvider dataProvider)
        {
            dataProvider.CreateTable<Setting>();
            dataProvider.CreateTable<Store>();
            dataProvider.CreateTable<StoreMapping>();
            dataProvider.CreateTable<Language>();
            dataProvider.CreateTable<LocaleStringResource>();
            dataProvider.CreateTable<ScheduleTask>();
            dataProvider.CreateTable<Customer>();
            dataProvider.CreateTable<Product>();
            dataProvider.CreateTable<Category>();
            dataProvider.CreateTable<Topic>();
            dataProvider.CreateTable<Picture>();
            dataProvider.CreateTable<ProductPicture>();
            dataProvider.CreateTable<Currency>();
            dataProvider.CreateTable<EmailAccount>();
            dataProvider.CreateTable<QueuedEmail>();
            dataProvider.CreateTable<PermissionRecord>();
            dataProvider.CreateTable<Log>();
            dataProvider.CreateTable<InstalledPlugin>();
        }
    }

    /// <summary>Installs, updates and uninstalls plug-ins as the host does.</summary>
    public class PluginInstaller
    {
        private readonly IMigrationManager _migrationManager;
        private readonly IPluginService _pluginService;
        private readonly IRepository<InstalledPlugin> _installedPluginRepository;
        private readonly IServiceProvider _services;
        private readonly IStaticCacheManager _staticCacheManager;

        public PluginInstaller(IMigrationManager migrationManager, IPluginService pluginService,
            IRepository<InstalledPlugin> installedPluginRepository, IServiceProvider services, IStaticCacheManager staticCacheManager)
        {
            _migrationManager = migrationManager;
            _pluginService = pluginService;
            _installedPluginRepository = installedPluginRepository;
            _services = services;
            _staticCacheManager = staticCacheManager;
        }

        /// <summary>Installs what is not installed; updates what plugin.json says is newer than installed.</summary>
        public async Task InstallOrUpdateAllAsync()
        {
            foreach (var descriptor in await _pluginService.GetPluginDescriptorsAsync(LoadPluginsMode.All))
            {
                // Every plug-in not yet installed is installed on each start here, whereas the
                // host installs only plug-ins an administrator has marked, when the application
                // restarts.
                if (!descriptor.Installed)
                    await InstallAsync(descriptor);
                else if (Version.Parse(descriptor.Version) > Version.Parse(descriptor.InstalledVersion))
                    await UpdateAsync(descriptor);
            }
        }

        public async Task InstallAsync(PluginDescriptor descriptor)
        {
            _migrationManager.ApplyUpMigrations(descriptor.ReferencedAssembly, MigrationProcessType.Installation);
            _migrationManager.ApplyUpMigrations(descriptor.ReferencedAssembly, MigrationProcessType.Update);
            await _pluginService.CreateInstance<IPlugin>(descriptor, _services).InstallAsync();
            await _installedPluginRepository.InsertAsync(new InstalledPlugin { SystemName = descriptor.SystemName, Version = descriptor.Version });
            await _staticCacheManager.ClearAsync();
        }

        public async Task UpdateAsync(PluginDescriptor descriptor)
        {
            var installed = (await _installedPluginRepository.GetAllAsync(query => query.Where(plugin => plugin.SystemName == descriptor.SystemName))).First();
            _migrationManager.ApplyUpMigrations(descriptor.ReferencedAssembly, MigrationProcessType.Update);
            await _pluginService.CreateInstance<IPlugin>(descriptor, _services).UpdateAsync(installed.Version, descriptor.Version);
            installed.Version = descriptor.Version;
            await _installedPluginRepository.UpdateAsync(installed);
            await _staticCacheManager.ClearAsync();
        }

        public async Task UninstallAsync(PluginDescriptor descriptor)
        {
            await _pluginService.CreateInstance<IPlugin>(descriptor, _services).UninstallAsync();
            _migrationManager.ApplyDownMigrations(descriptor.ReferencedAssembly);
            await _installedPluginRepository.DeleteAsync(plugin => plugin.SystemName == descriptor.SystemName);
            await _staticCacheManager.ClearAsync();
        }
    }

    /// <summary>The view components of the active widgets for a zone.</summary>
    public class WidgetZoneService
    {
        private readonly IPluginManager<IWidgetPlugin> _widgetPluginManager;
        private readonly WidgetSettings _widgetSettings;

        public WidgetZoneService(IPluginManager<IWidgetPlugin> widgetPluginManager, WidgetSettings widgetSettings)
        {
            _widgetPluginManager = widgetPluginManager;
            _widgetSettings = widgetSettings;
        }

        public async Task<IList<Type>> GetViewComponentTypesAsync(string widgetZone)
        {
            var types = new List<Type>();
            foreach (var plugin in await _widgetPluginManager.LoadAllPluginsAsync())
            {
                // Only the active system names and the zone decide here, whereas the host's widget
                // plug-in manager also leaves out plug-ins limited to other stores or customer
                // roles.
                if (_widgetSettings.ActiveWidgetSystemNames.Contains(plugin.PluginDescriptor.SystemName, StringComparer.OrdinalIgnoreCase)
                    && (await plugin.GetWidgetZonesAsync()).Contains(widgetZone, StringComparer.OrdinalIgnoreCase))
                {
                    types.Add(plugin.GetWidgetViewComponent(widgetZone));
                }
            }

            return types;
        }
    }

    /// <summary>Builds the admin menu: publishes <see cref="AdminMenuCreatedEvent"/>, keeps what the administrator may see.</summary>
    public class AdminMenuBuilder
    {
        private readonly IEventPublisher _eventPublisher;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IPermissionService _permissionService;

        public AdminMenuBuilder(IEventPublisher eventPublisher, IHttpContextAccessor httpContextAccessor, IPermissionService permissionService)
        {
            _eventPublisher = eventPublisher;
            _httpContextAccessor = httpContextAccessor;
            _permissionService = permissionService;
        }

        public async Task<AdminMenuItem> BuildAsync()
        {
            var pathBase = _httpContextAccessor.HttpContext?.Request.PathBase.Value ?? string.Empty;
            // Only a Home root with a Dashboard node exists before the event is published here,
            // whereas the host's menu already holds its own admin pages before plug-ins add
            // theirs.
            var root = new AdminMenuItem { SystemName = "Home", Title = "Home", Visible = true };
            root.ChildNodes.Add(new AdminMenuItem { SystemName = "Dashboard", Title = "Dashboard", Url = $"{pathBase}/Admin", Visible = true, IconClass = "fas fa-desktop" });
            await _eventPublisher.PublishAsync(new AdminMenuCreatedEvent(root, pathBase));
            await FilterAsync(root);
            return root;
        }

        private async Task<bool> FilterAsync(AdminMenuItem item)
        {
            foreach (var child in item.ChildNodes.ToList())
            {
                if (!await FilterAsync(child))
                    item.ChildNodes.Remove(child);
            }

            var permitted = item.PermissionNames.Count == 0;
            foreach (var permission in item.PermissionNames)
                permitted |= await _permissionService.AuthorizeAsync(permission);

            return item.Visible && permitted && (!string.IsNullOrEmpty(item.Url) || item.ChildNodes.Count > 0);
        }
    }
}
