/*
 * Integration tests for how the host installs, uninstalls, updates and permission-gates the
 * plugin, and runs its two scheduled tasks. A fresh StoreFactory is installed by its first
 * request, after which the tests inspect seeded rows, settings, locale resources, permission
 * records, schedule tasks and schema through SQL and table reads. The update test builds an
 * older-looking database file, closes it, then reopens the same file so the startup migrations run
 * against it. Tasks are started through the admin RunTask action, as the host would start them.
 */
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Plugins;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Security;
using Nop.Data;
using Nop.Plugin.Misc.SalesChatbot.Domain;
using Nop.Plugin.Misc.SalesChatbot.Services;
using Nop.Services.Configuration;

namespace Nop.Plugin.Misc.SalesChatbot.Tests;

/// <summary>Install, uninstall, update, admin menu and the two scheduled tasks, as the host runs them.</summary>
public class HostTests
{
    /// <summary>
    /// Returns the value of one locale resource for a language, or null when no such row exists, so
    /// removal can be asserted as null.
    /// </summary>
    private static string Resource(StoreFactory store, string name, int languageId) =>
        store.Table<LocaleStringResource>().FirstOrDefault(resource => resource.ResourceName == name && resource.LanguageId == languageId)?.ResourceValue;

    /// <summary>
    /// Finds the schedule task whose type name contains the given text, then asks the admin RunTask
    /// action to run it. A redirect reply confirms the request was accepted.
    /// </summary>
    private static async Task RunTaskAsync(StoreFactory store, string typeName)
    {
        var task = store.Table<ScheduleTask>().First(task => task.Type.Contains(typeName));
        var (client, token) = await store.ClientWithTokenAsync();
        var response = await client.PostAsync("/Admin/Home/RunTask", StoreFactory.Form(("id", task.Id.ToString()), ("__RequestVerificationToken", token)));
        Assert.Equal(System.Net.HttpStatusCode.Redirect, response.StatusCode);
    }

    [Fact]
    public async Task First_start_installs_schema_seed_settings_resources_permissions_and_tasks()
    {
        using var store = new StoreFactory();
        // The first request installs the plugin, and the admin page it returns is used for the
        // menu checks below.
        var admin = await store.CreateClient().GetStringAsync("/Admin");

        Assert.Equal(16, store.Table<ChatbotKnowledgeEntry>().Count());
        // Counts the SQLite indexes whose names match the plugin's index name pattern; six are
        // expected.
        Assert.Equal(6, store.Scalar("SELECT COUNT(*) FROM sqlite_master WHERE type = $type AND name LIKE $name", ("$type", "index"), ("$name", "_X_LS_SCB_%")));
        Assert.Contains(store.Table<Setting>(), setting => setting.Name == "saleschatbotsettings.operationmode");
        // Installation adds the plugin to the active widget system names.
        Assert.Contains("Misc.SalesChatbot", store.Table<Setting>().First(setting => setting.Name == "widgetsettings.activewidgetsystemnames").Value);
        Assert.Equal("Knowledge base", Resource(store, "Plugins.Misc.SalesChatbot.Menu.Knowledge", 1));
        // Resources are installed for two languages, checked here with the same key in language 1
        // and language 2.
        Assert.Equal("Base de conocimiento", Resource(store, "Plugins.Misc.SalesChatbot.Menu.Knowledge", 2));
        Assert.Equal(2, store.Table<PermissionRecord>().Count(record => record.SystemName.StartsWith("Misc.SalesChatbot.")));
        Assert.Equal(2, store.Table<ScheduleTask>().Count(task => task.Type.StartsWith("Nop.Plugin.Misc.SalesChatbot.")));
        // Every admin menu entry must appear as link text.
        foreach (var entry in new[] { "Getting started", "Knowledge base", "Test the chatbot", "Unanswered questions", "Conversations", "Leads", "Configuration" })
            Assert.Contains($">{entry}</a>", admin);
    }

    [Fact]
    public async Task Uninstall_removes_the_plugins_data_and_install_over_an_older_versions_leftover_table_brings_it_back()
    {
        using var store = new StoreFactory();
        var (client, token) = await store.ClientWithTokenAsync();
        var form = StoreFactory.Form(("systemName", "Misc.SalesChatbot"), ("__RequestVerificationToken", token));

        // Uninstalling removes settings, the widget activation, locale resources, permission
        // records and the installed-plugin record. The schedule task table ends up completely
        // empty.
        await client.PostAsync("/Admin/Home/UninstallPlugin", form);
        Assert.DoesNotContain("Sales Chatbot</span>", await client.GetStringAsync("/Admin"));
        Assert.DoesNotContain(store.Table<Setting>(), setting => setting.Name.StartsWith("saleschatbotsettings."));
        Assert.DoesNotContain("Misc.SalesChatbot", store.Table<Setting>().First(setting => setting.Name == "widgetsettings.activewidgetsystemnames").Value);
        Assert.Null(Resource(store, "Plugins.Misc.SalesChatbot.Menu.Knowledge", 1));
        Assert.Empty(store.Table<ScheduleTask>().ToList());
        Assert.Empty(store.Table<PermissionRecord>().Where(record => record.SystemName.StartsWith("Misc.SalesChatbot.")).ToList());
        Assert.Empty(store.Table<InstalledPlugin>().ToList());

        // The kept table as an older version left it, without the AI message counter.
        store.Execute("ALTER TABLE LS_SCB_UsageCounter DROP COLUMN AiMessages");
        await client.PostAsync("/Admin/Home/InstallPlugin", form);
        Assert.Contains(">Knowledge base</a>", await client.GetStringAsync("/Admin"));
        Assert.Equal("Base de conocimiento", Resource(store, "Plugins.Misc.SalesChatbot.Menu.Knowledge", 2));
        Assert.Equal(2, store.Table<ScheduleTask>().Count());
        Assert.Equal(16, store.Table<ChatbotKnowledgeEntry>().Count());
        Assert.Equal(1, store.Scalar("SELECT COUNT(*) FROM pragma_table_info('LS_SCB_UsageCounter') WHERE name = $column", ("$column", "AiMessages")));
        Assert.Equal(System.Net.HttpStatusCode.OK, (await client.GetAsync("/Admin/SalesChatbotConfiguration/Configure")).StatusCode);
        await store.WithScopeAsync(async services =>
        {
            // Only Enabled is saved, so the widget answers in the default mode for the chat check
            // below.
            await services.GetRequiredService<ISettingService>().SaveSettingAsync(new SalesChatbotSettings { Enabled = true }, settings => settings.Enabled);
            return 0;
        });
        // Takes the client from the storefront home page so the chat endpoint can be called as a
        // shopper.
        var chat = (await store.ClientWithTokenAsync("/")).Client;
        // An empty conversation guid with a question from the seed data must get the seeded
        // shipping answer, which shows the reinstalled seed and rules work.
        var reply = await chat.PostAsync("/saleschatbot/message", StoreFactory.Form(("conversationGuid", ""), ("text", "Do you ship?")));
        Assert.Contains("Yes, we ship", await reply.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_newer_version_runs_the_update_migrations_and_update()
    {
        // A named temp file lets two StoreFactory instances open the same database one after the
        // other.
        var path = Path.Combine(Path.GetTempPath(), $"scb-update-{Guid.NewGuid():N}.db");
        using (var older = new StoreFactory(path))
        {
            // The first request installs the current version. The statements after it then make
            // the database look like an older one.
            older.CreateClient();
            older.Execute("ALTER TABLE LS_SCB_UsageCounter DROP COLUMN AiMessages");
            // Removing these VersionInfo rows marks the AI-usage and operation-mode migrations as
            // not yet applied, so the reopened store runs them again.
            older.Execute("DELETE FROM VersionInfo WHERE Description LIKE $usage OR Description LIKE $mode", ("$usage", "%AI usage%"), ("$mode", "%operation mode%"));
            older.Execute("UPDATE InstalledPlugin SET Version = $version", ("$version", "1.0.0"));
            older.Execute("DELETE FROM Setting WHERE Name = $name", ("$name", "saleschatbotsettings.operationmode"));
            // Adds the two settings an older version kept, both set to True, together with an old
            // locale resource below.
            older.Execute("INSERT INTO Setting (Name, Value, StoreId) VALUES ($ai, $true, $storeId), ($enforcement, $true, $storeId)",
                ("$ai", "saleschatbotsettings.aienabled"), ("$enforcement", "saleschatbotsettings.licenseenforcementenabled"), ("$true", "True"), ("$storeId", 0));
            older.Execute("INSERT INTO LocaleStringResource (LanguageId, ResourceName, ResourceValue) VALUES ($languageId, $name, $value)",
                ("$languageId", 1), ("$name", "Plugins.Misc.SalesChatbot.Fields.AiEnabled"), ("$value", "AI"));
        }

        // The first request to the reopened file runs the update. The asserts that follow check
        // its results.
        using var updated = new StoreFactory(path);
        updated.CreateClient();

        Assert.Equal(1, updated.Scalar("SELECT COUNT(*) FROM pragma_table_info('LS_SCB_UsageCounter') WHERE name = $column", ("$column", "AiMessages")));
        var settings = updated.Table<Setting>().Where(setting => setting.Name.StartsWith("saleschatbotsettings.")).ToList();
        // After the update, the operation mode setting exists again with the value "1", while the
        // two old settings and the old resource are gone.
        Assert.Equal("1", settings.Single(setting => setting.Name == "saleschatbotsettings.operationmode").Value);
        Assert.DoesNotContain(settings, setting => setting.Name is "saleschatbotsettings.aienabled" or "saleschatbotsettings.licenseenforcementenabled");
        Assert.Null(Resource(updated, "Plugins.Misc.SalesChatbot.Fields.AiEnabled", 1));
        // The update also raises the recorded plugin version above 1.0.0.
        Assert.NotEqual("1.0.0", updated.Table<InstalledPlugin>().Single().Version);
    }

    [Fact]
    public async Task Menu_entries_and_pages_follow_the_administrators_permissions()
    {
        using var store = new StoreFactory();
        var client = store.CreateClient();
        // Clearing the roles on ViewConversations hides the Leads menu entry and forbids the lead
        // list. Configuration stays visible because it depends on a different permission.
        store.Execute("UPDATE PermissionRecord SET CustomerRoleNames = $roles WHERE SystemName = $name", ("$roles", ""), ("$name", "Misc.SalesChatbot.ViewConversations"));

        var admin = await client.GetStringAsync("/Admin");
        Assert.Contains(">Configuration</a>", admin);
        Assert.DoesNotContain(">Leads</a>", admin);
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, (await client.GetAsync("/Admin/ChatbotLead/List")).StatusCode);
    }

    [Fact]
    public async Task Cleanup_task_purges_conversations_past_each_stores_retention()
    {
        using var store = new StoreFactory();
        store.CreateClient();
        var ids = await store.WithScopeAsync(async services =>
        {
            var settingService = services.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<SalesChatbotSettings>(1);
            // Only store 1 gets a 10-day retention. Store 0 keeps whatever retention it already
            // had.
            settings.ConversationRetentionDays = 10;
            await settingService.SaveSettingAsync(settings, s => s.ConversationRetentionDays, 1);

            var conversations = services.GetRequiredService<IChatbotConversationService>();
            var repository = services.GetRequiredService<IRepository<ChatbotConversation>>();
            var created = new List<int>();
            // Ages are 20 days in store 1 (past 10), 5 days in store 1 (within 10) and 20 days in
            // store 0. After the task, only the first conversation must be gone.
            foreach (var (storeId, ageDays) in new[] { (1, 20), (1, 5), (0, 20) })
            {
                var conversation = await conversations.CreateAsync(storeId, 0, 1, "127.0.0.1");
                await conversations.AddMessageAsync(conversation, ChatbotMessageSource.User, "hello");
                // The last-message time is set back after the message is added and then saved, so
                // the cleanup sees the intended age.
                conversation.LastMessageOnUtc = DateTime.UtcNow.AddDays(-ageDays);
                await repository.UpdateAsync(conversation);
                created.Add(conversation.Id);
            }

            return created;
        });

        await RunTaskAsync(store, "ChatbotCleanupTask");

        // The remaining ids, in ascending order, must be the second and third conversations. The
        // messages of the purged one must be gone as well.
        Assert.Equal(ids.Skip(1), store.Table<ChatbotConversation>().Select(conversation => conversation.Id).OrderBy(id => id).ToList());
        Assert.DoesNotContain(store.Table<ChatbotMessage>(), message => message.ConversationId == ids[0]);
    }

    [Fact]
    public async Task Heartbeat_task_records_its_failed_attempt_and_the_store_stays_in_trial()
    {
        using var store = new StoreFactory();
        var client = store.CreateClient();

        // Running the heartbeat where no validation service answers must record the attempt time,
        // the error "unavailable" and an empty response.
        await RunTaskAsync(store, "LicenseHeartbeatTask");

        var settings = await store.WithScopeAsync(services => services.GetRequiredService<ISettingService>().LoadSettingAsync<SalesChatbotSettings>());
        Assert.NotEmpty(settings.OnlineValidationLastAttemptAtUtc);
        Assert.Equal("unavailable", settings.OnlineValidationLastError);
        Assert.Empty(settings.OnlineValidationResponse);
        // With no successful validation, the configuration page still reports the free trial.
        Assert.Contains("Free trial.", await client.GetStringAsync("/Admin/SalesChatbotConfiguration/Configure"));
    }
}
