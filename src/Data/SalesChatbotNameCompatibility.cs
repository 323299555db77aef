/*
 * Maps each of the five plugin entity types to a fixed table name with the LS_SCB_ prefix and
 * overrides no column names. Both properties build a new dictionary on every read, so changes a
 * caller makes to a returned dictionary do not carry over to later reads.
 */
using System;
using System.Collections.Generic;
using Nop.Data.Mapping;
using Nop.Plugin.Misc.SalesChatbot.Domain;

namespace Nop.Plugin.Misc.SalesChatbot.Data
{
    /// <summary>
    /// Fixed table names for plugin entities.
    /// </summary>
    public class SalesChatbotNameCompatibility : INameCompatibility
    {
        public Dictionary<Type, string> TableNames => new Dictionary<Type, string>
        {
            { typeof(ChatbotKnowledgeEntry), "LS_SCB_KnowledgeEntry" },
            { typeof(ChatbotConversation), "LS_SCB_Conversation" },
            { typeof(ChatbotMessage), "LS_SCB_Message" },
            { typeof(ChatbotLead), "LS_SCB_Lead" },
            { typeof(ChatbotUsageCounter), "LS_SCB_UsageCounter" }
        };

        public Dictionary<(Type, string), string> ColumnName => new Dictionary<(Type, string), string>();
    }
}
