/*
 * Registers the chatbot as a storefront widget rendered just before the closing body tag, and
 * manages its install, update and uninstall. InstallAsync applies the schema migrations, saves
 * default settings, adds the widget to the shared active-widget list, seeds locale resources,
 * inserts permissions and reconciles both scheduled tasks. UpdateAsync reruns the repeatable steps
 * (resources, permissions, tasks) and removes leftovers from older versions. UninstallAsync
 * reverses install, deleting only the entries this plugin owns from shared settings, tasks,
 * resources and permissions. The helper methods are written so that a repeat run ends in the same
 * state, which lets install and update share them.
 */
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Infrastructure;
using Nop.Data.Migrations;
using Nop.Plugin.Misc.SalesChatbot.Components;
using Nop.Plugin.Misc.SalesChatbot.Data;
using Nop.Plugin.Misc.SalesChatbot.Data.Migrations;
using Nop.Plugin.Misc.SalesChatbot.Infrastructure;
using Nop.Plugin.Misc.SalesChatbot.Services.ScheduleTasks;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Web.Framework.Infrastructure;

namespace Nop.Plugin.Misc.SalesChatbot;

/// <summary>
/// Sales Chatbot widget plugin. Installs the schema, the settings, the English and Spanish locale
/// resources, the admin permissions and the conversation cleanup and license heartbeat scheduled tasks.
/// </summary>
public class SalesChatbotPlugin : BasePlugin, IWidgetPlugin
{
    #region Fields

    private readonly ILanguageService _languageService;
    private readonly ILocalizationService _localizationService;
    private readonly IMigrationManager _migrationManager;
    private readonly IPermissionService _permissionService;
    private readonly IScheduleTaskService _scheduleTaskService;
    private readonly ISettingService _settingService;
    private readonly IWebHelper _webHelper;

    #endregion

    #region Ctor

    public SalesChatbotPlugin(ILanguageService languageService,
        ILocalizationService localizationService,
        IMigrationManager migrationManager,
        IPermissionService permissionService,
        IScheduleTaskService scheduleTaskService,
        ISettingService settingService,
        IWebHelper webHelper)
    {
        _languageService = languageService;
        _localizationService = localizationService;
        _migrationManager = migrationManager;
        _permissionService = permissionService;
        _scheduleTaskService = scheduleTaskService;
        _settingService = settingService;
        _webHelper = webHelper;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Writes the English values as the default resources and, when a Spanish language is installed,
    /// the Spanish values for that language.
    /// </summary>
    private async Task SeedLocaleResourcesAsync()
    {
        // Each resource entry carries an En and an Es value; this first pass projects the English
        // side into a key-to-text dictionary.
        await _localizationService.AddOrUpdateLocaleResourceAsync(SalesChatbotLocaleResources.Resources
            .ToDictionary(entry => entry.Key, entry => entry.Value.En));

        //install and update paths both enrich the same Spanish language
        var spanish = (await _languageService.GetAllLanguagesAsync(showHidden: true))
            .FirstOrDefault(l => l.UniqueSeoCode == "mx" || l.UniqueSeoCode == "es");

        // A failed lookup maps to 0, which the check below treats as no Spanish language, so
        // stores without one get only the English texts.
        var spanishLanguageId = spanish?.Id ?? 0;
        if (spanishLanguageId != 0)
        {
            await _localizationService.AddOrUpdateLocaleResourceAsync(
                SalesChatbotLocaleResources.Resources.ToDictionary(entry => entry.Key, entry => entry.Value.Es),
                spanishLanguageId);
        }
    }

    /// <summary>
    /// Ensures exactly one conversation cleanup task exists. Plugin-owned tasks of the cleanup class or
    /// with its name are converged onto the current type and the duplicates are deleted.
    /// </summary>
    private async Task EnsureCleanupScheduleTaskAsync()
    {
        var tasks = await _scheduleTaskService.GetAllTasksAsync(showHidden: true);
        // A task counts as owned when its type is in the plugin namespace and names the cleanup
        // class, or, on its own, when its name matches the cleanup task name in any case; a null
        // type is read as empty so StartsWith cannot throw.
        var owned = tasks.Where(task => (task.Type ?? string.Empty).StartsWith("Nop.Plugin.Misc.SalesChatbot.", StringComparison.OrdinalIgnoreCase) &&
            (task.Type ?? string.Empty).Contains(".ChatbotCleanupTask,", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(task.Name, "Sales Chatbot conversation cleanup", StringComparison.OrdinalIgnoreCase)).ToList();
        // With nothing found, a fresh task is inserted and the return skips the dedupe pass below.
        if (owned.Count == 0)
        {
            await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
            {
                Enabled = true,
                StopOnError = false,
                LastEnabledUtc = DateTime.UtcNow,
                Name = "Sales Chatbot conversation cleanup",
                Type = "Nop.Plugin.Misc.SalesChatbot.Services.ScheduleTasks.ChatbotCleanupTask, Nop.Plugin.Misc.SalesChatbot",
                Seconds = SalesChatbotDefaults.CleanupTaskPeriodSeconds,
            });
            return;
        }

        // Prefers a task already bound to the exact current type string (ordinal, case-sensitive);
        // otherwise the first owned task is kept and retargeted, for example one matched only by
        // name or by a differently cased type.
        var keep = owned.FirstOrDefault(static task => string.Equals(task.Type, "Nop.Plugin.Misc.SalesChatbot.Services.ScheduleTasks.ChatbotCleanupTask, Nop.Plugin.Misc.SalesChatbot", StringComparison.Ordinal)) ?? owned[0];
        if (!string.Equals(keep.Type, "Nop.Plugin.Misc.SalesChatbot.Services.ScheduleTasks.ChatbotCleanupTask, Nop.Plugin.Misc.SalesChatbot", StringComparison.Ordinal))
        {
            keep.Type = "Nop.Plugin.Misc.SalesChatbot.Services.ScheduleTasks.ChatbotCleanupTask, Nop.Plugin.Misc.SalesChatbot";
            await _scheduleTaskService.UpdateTaskAsync(keep);
        }
        // Every other owned task is deleted by Id, so at most one cleanup task remains even if
        // earlier runs left several.
        foreach (var duplicate in owned.Where(task => task.Id != keep.Id))
            await _scheduleTaskService.DeleteTaskAsync(duplicate);
    }

    /// <summary>
    /// Ensures the periodic license heartbeat task exists while online enforcement is enabled, and
    /// removes it otherwise.
    /// </summary>
    private async Task EnsureHeartbeatScheduleTaskAsync()
    {
        var task = await _scheduleTaskService.GetTaskByTypeAsync("Nop.Plugin.Misc.SalesChatbot.Services.ScheduleTasks.LicenseHeartbeatTask, Nop.Plugin.Misc.SalesChatbot");
        // With enforcement off, an existing heartbeat task is removed, so an install that was
        // enforcing earlier stops validating.
        if (!Licensing.SalesChatbotLicenseDefaults.EnforcementOn)
        {
            if (task != null)
                await _scheduleTaskService.DeleteTaskAsync(task);
            return;
        }
        // An existing task is left as it is, keeping any admin changes to its period or enabled
        // flag.
        if (task == null)
        {
            // Seconds = 21600 gives one run every six hours (21600 / 3600).
            await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
            {
                Enabled = true,
                StopOnError = false,
                LastEnabledUtc = DateTime.UtcNow,
                Name = "Sales Chatbot license validation",
                Type = "Nop.Plugin.Misc.SalesChatbot.Services.ScheduleTasks.LicenseHeartbeatTask, Nop.Plugin.Misc.SalesChatbot",
                Seconds = 21600,
            });
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Store location plus the admin route of the configuration controller.
    /// </summary>
    public override string GetConfigurationPageUrl() =>
        _webHelper.GetStoreLocation() + "Admin/SalesChatbotConfiguration/Configure";

    /// <summary>
    /// The widget is offered in a single zone, before the closing body tag.
    /// </summary>
    public Task<IList<string>> GetWidgetZonesAsync() =>
        Task.FromResult<IList<string>>(new List<string> { PublicWidgetZones.BodyEndHtmlTagBefore });

    /// <summary>
    /// The zone argument is ignored; every zone gets the same view component.
    /// </summary>
    public Type GetWidgetViewComponent(string widgetZone) => typeof(SalesChatbotViewComponent);

    public bool HideInWidgetList => false;

    public override async Task InstallAsync()
    {
        // Runs the up migrations found in the assembly that holds the first schema migration, so
        // any later migrations in that assembly are applied too.
        _migrationManager.ApplyUpMigrations(typeof(Migration_0001_Schema).Assembly, MigrationProcessType.Installation);

        // Saving a fresh instance writes the property initializer defaults, such as a 90-day
        // retention and 12 messages per minute.
        await _settingService.SaveSettingAsync(new SalesChatbotSettings());

        //widget activation is held in the shared WidgetSettings; add this plugin's system name if missing
        var widgetSettings = await _settingService.LoadSettingAsync<WidgetSettings>();
        // The Contains check prevents a duplicate entry when the plugin is reinstalled.
        if (!widgetSettings.ActiveWidgetSystemNames.Contains("Misc.SalesChatbot"))
        {
            widgetSettings.ActiveWidgetSystemNames.Add("Misc.SalesChatbot");
            await _settingService.SaveSettingAsync(widgetSettings);
        }

        await SeedLocaleResourcesAsync();
        await _permissionService.InsertPermissionsAsync();
        await EnsureCleanupScheduleTaskAsync();
        await EnsureHeartbeatScheduleTaskAsync();

        await base.InstallAsync();
    }

    public override async Task UpdateAsync(string currentVersion, string targetVersion)
    {
        // Update reruns seeding so that resource texts changed in this version overwrite the
        // stored ones for existing keys.
        await SeedLocaleResourcesAsync();

        //remove an obsolete locale resource left by earlier versions
        await _localizationService.DeleteLocaleResourcesAsync("Plugins.Misc.SalesChatbot.Fields.AiEnabled");

        await _permissionService.InsertPermissionsAsync();
        await EnsureCleanupScheduleTaskAsync();
        await EnsureHeartbeatScheduleTaskAsync();

        //remove the obsolete license enforcement setting row left by earlier versions
        var ghostSettings = (await _settingService.GetAllSettingsAsync())
            .Where(setting => setting.Name.Equals($"{nameof(SalesChatbotSettings)}.LicenseEnforcementEnabled".ToLowerInvariant(),
                StringComparison.OrdinalIgnoreCase)).ToList();
        // The name match ignores case, so the old row is found however it was stored; the delete
        // call is skipped when none exist.
        if (ghostSettings.Count > 0)
            await _settingService.DeleteSettingsAsync(ghostSettings);
        // Clearing the setting cache after the deletion keeps cached copies from still returning
        // the removed row.
        await _settingService.ClearCacheAsync();

        await base.UpdateAsync(currentVersion, targetVersion);
    }

    public override async Task UninstallAsync()
    {
        //WidgetSettings is shared state, so only the entry owned by this plugin is removed
        var widgetSettings = await _settingService.LoadSettingAsync<WidgetSettings>();
        if (widgetSettings.ActiveWidgetSystemNames.Contains("Misc.SalesChatbot"))
        {
            widgetSettings.ActiveWidgetSystemNames.Remove("Misc.SalesChatbot");
            await _settingService.SaveSettingAsync(widgetSettings);
        }

        // Removes every stored SalesChatbotSettings value, so a later reinstall starts again from
        // the defaults.
        await _settingService.DeleteSettingAsync<SalesChatbotSettings>();

        // Looked up by exact type string, so only the task returned for that type is removed.
        var cleanup = await _scheduleTaskService.GetTaskByTypeAsync("Nop.Plugin.Misc.SalesChatbot.Services.ScheduleTasks.ChatbotCleanupTask, Nop.Plugin.Misc.SalesChatbot");
        if (cleanup != null)
            await _scheduleTaskService.DeleteTaskAsync(cleanup);

        var heartbeat = await _scheduleTaskService.GetTaskByTypeAsync("Nop.Plugin.Misc.SalesChatbot.Services.ScheduleTasks.LicenseHeartbeatTask, Nop.Plugin.Misc.SalesChatbot");
        if (heartbeat != null)
            await _scheduleTaskService.DeleteTaskAsync(heartbeat);

        // Each call removes resources by name prefix: plugin texts, permission names and enum
        // labels.
        await _localizationService.DeleteLocaleResourcesAsync("Plugins.Misc.SalesChatbot");
        await _localizationService.DeleteLocaleResourcesAsync("Security.Permission.Misc.SalesChatbot");
        await _localizationService.DeleteLocaleResourcesAsync("Enums.Nop.Plugin.Misc.SalesChatbot");

        // Permissions are removed by system name from the config manager's list, the same set that
        // install inserts.
        foreach (var permissionSystemName in SalesChatbotPermissionConfigManager.AllPermissionSystemNames)
            await _permissionService.DeletePermissionAsync(permissionSystemName);

        await base.UninstallAsync();
    }

    #endregion
}
