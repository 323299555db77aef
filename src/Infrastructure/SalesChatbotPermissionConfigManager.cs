/*
 * Declares the plugin's two permissions, both in the SalesChatbot category and granted by default
 * to the administrators role; the admin menu ties its items to these system names.
 */
using System.Collections.Generic;
using Nop.Core.Domain.Customers;
using Nop.Services.Security;

namespace Nop.Plugin.Misc.SalesChatbot.Infrastructure
{
    public class SalesChatbotPermissionConfigManager : IPermissionConfigManager
    {
        public const string CATEGORY = "SalesChatbot";
        public const string MANAGE = "Misc.SalesChatbot.Manage";
        public const string VIEW_CONVERSATIONS = "Misc.SalesChatbot.ViewConversations";

        public IList<PermissionConfig> AllConfigs =>
            new List<PermissionConfig>
            {
                new PermissionConfig("Sales Chatbot. Manage the chatbot", MANAGE, CATEGORY, NopCustomerDefaults.AdministratorsRoleName),
                new PermissionConfig("Sales Chatbot. View conversations and leads", VIEW_CONVERSATIONS, CATEGORY, NopCustomerDefaults.AdministratorsRoleName)
            };

        /// <summary>
        /// Must list the same system names as AllConfigs; a new array is returned on each read.
        /// </summary>
        public static IReadOnlyList<string> AllPermissionSystemNames => new[] { MANAGE, VIEW_CONVERSATIONS };
    }
}
