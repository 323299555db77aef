/*
 * Adds the plugin's section to the admin sidebar each time the admin menu is built.
 * HandleEventAsync first checks that the plugin loads by its system name. It then builds a root
 * item and seven children through BuildChildAsync. Each child carries a localized title, a
 * controller/action URL, an icon and one permission. Finally, the root is attached to the event's
 * root menu item.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Menu;

namespace Nop.Plugin.Misc.SalesChatbot.Infrastructure
{
    public class SalesChatbotMenuEventConsumer : IConsumer<AdminMenuCreatedEvent>
    {
        private readonly ILocalizationService _localizationService;
        private readonly IPluginManager<IPlugin> _pluginManager;
        /// <summary>
        /// Also the prefix of every child's SystemName; for example, the Leads item becomes
        /// Nop.Plugin.Misc.SalesChatbot.Menu.Root.Leads.
        /// </summary>
        private const string MenuRootSystemName = "Nop.Plugin.Misc.SalesChatbot.Menu.Root";

        public SalesChatbotMenuEventConsumer(ILocalizationService localizationService, IPluginManager<IPlugin> pluginManager)
        {
            _localizationService = localizationService;
            _pluginManager = pluginManager;
        }

        /// <summary>
        /// Builds one visible child tied to exactly the one permission passed in, with its URL
        /// produced by the event's controller/action helper.
        /// </summary>
        private async Task<AdminMenuItem> BuildChildAsync(AdminMenuCreatedEvent eventMessage, string systemNameSuffix,
            string resourceKey, string controller, string action, string permission, string iconClass)
        {
            return new AdminMenuItem
            {
                SystemName = $"{MenuRootSystemName}.{systemNameSuffix}",
                Title = await _localizationService.GetResourceAsync(resourceKey),
                Url = eventMessage.GetMenuItemUrl(controller, action),
                Visible = true,
                IconClass = iconClass,
                PermissionNames = new List<string> { permission }
            };
        }

        /// <summary>
        /// Turns a short key into the plugin's resource name, e.g. Menu.Leads into
        /// Plugins.Misc.SalesChatbot.Menu.Leads; renaming a key needs a matching locale resource.
        /// </summary>
        private static string Resource(string key) => $"Plugins.Misc.SalesChatbot.{key}";

        public async Task HandleEventAsync(AdminMenuCreatedEvent eventMessage)
        {
            var plugin = await _pluginManager.LoadPluginBySystemNameAsync("Misc.SalesChatbot");
            // No plugin with this system name could be loaded, so the menu gets no chatbot
            // section.
            if (plugin == null)
            {
                return;
            }

            // The root has no URL and no permission list; it only groups the children below it.
            var root = new AdminMenuItem
            {
                SystemName = MenuRootSystemName,
                Title = await _localizationService.GetResourceAsync(Resource("Menu.Root")),
                Visible = true,
                IconClass = "far fa-comment-dots",
            };

            // Children are appended in this order. Setup items require MANAGE, while the
            // unanswered, conversation and lead lists require only VIEW_CONVERSATIONS.
            root.ChildNodes.Add(await BuildChildAsync(eventMessage, "Onboarding", Resource("Menu.Onboarding"),
                "SalesChatbotOnboarding", "Index", SalesChatbotPermissionConfigManager.MANAGE, "fas fa-rocket"));

            root.ChildNodes.Add(await BuildChildAsync(eventMessage, "Knowledge", Resource("Menu.Knowledge"),
                "ChatbotKnowledge", "List", SalesChatbotPermissionConfigManager.MANAGE, "fas fa-book"));

            root.ChildNodes.Add(await BuildChildAsync(eventMessage, "Test", Resource("Menu.Test"),
                "SalesChatbotTest", "Index", SalesChatbotPermissionConfigManager.MANAGE, "fas fa-vial"));

            root.ChildNodes.Add(await BuildChildAsync(eventMessage, "Unanswered", Resource("Menu.Unanswered"),
                "ChatbotConversation", "Unanswered", SalesChatbotPermissionConfigManager.VIEW_CONVERSATIONS, "far fa-question-circle"));

            root.ChildNodes.Add(await BuildChildAsync(eventMessage, "Conversations", Resource("Menu.Conversations"),
                "ChatbotConversation", "List", SalesChatbotPermissionConfigManager.VIEW_CONVERSATIONS, "far fa-comments"));

            root.ChildNodes.Add(await BuildChildAsync(eventMessage, "Leads", Resource("Menu.Leads"),
                "ChatbotLead", "List", SalesChatbotPermissionConfigManager.VIEW_CONVERSATIONS, "fas fa-user-plus"));

            root.ChildNodes.Add(await BuildChildAsync(eventMessage, "Configuration", Resource("Menu.Configuration"),
                "SalesChatbotConfiguration", "Configure", SalesChatbotPermissionConfigManager.MANAGE, "fas fa-cog"));

            // Attached only after every child is built, so the section enters the menu complete.
            eventMessage.RootMenuItem.ChildNodes.Add(root);
        }
    }
}
