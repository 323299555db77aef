/*
 * Creates the plugin's five tables and six indexes at installation, skipping any table or index
 * already present so the migration can run against a database that already holds some of them. Up
 * creates every table first through CreateTableIfNotExists, which records the types it actually
 * created in _createdTables. It then adds indexes through CreateIndexIfNotExists, which reads that
 * set, so the table step must run before the index step. Down does nothing.
 */
using System.Collections.Generic;
using FluentMigrator.Builders.Create.Table;
using Nop.Core;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Migrations;
using Nop.Plugin.Misc.SalesChatbot.Domain;

namespace Nop.Plugin.Misc.SalesChatbot.Data.Migrations
{
    /// <summary>
    /// Tables and indexes for the sales chatbot plugin.
    /// </summary>
    [NopMigration("2026/07/14 09:00:00", "Nop.Plugin.Misc.SalesChatbot schema", MigrationProcessType.Installation)]
    public class Migration_0001_Schema : FluentMigrator.Migration
    {
        /// <summary>
        /// Types whose tables this run created; indexes on these tables skip the existence checks,
        /// since a table created here has no indexes yet.
        /// </summary>
        private readonly HashSet<System.Type> _createdTables = new HashSet<System.Type>();

        private void CreateTableIfNotExists<TEntity>() where TEntity : BaseEntity
        {
            // Resolves the mapped table name, for example LS_SCB_Conversation for
            // ChatbotConversation, so the existence check and creation use the same name.
            var tableName = NameCompatibilityManager.GetTableName(typeof(TEntity));
            if (Schema.Table(tableName).Exists())
                return;

            Create.TableFor<TEntity>();
            _createdTables.Add(typeof(TEntity));
        }

        /// <summary>
        /// Adds an ascending, non-clustered index over the given columns in the given order, unique
        /// when asked. For a table not created in this run it returns without change when the table
        /// is missing or an index with this name already exists. At least one column is required,
        /// since columns[0] is read unconditionally.
        /// </summary>
        private void CreateIndexIfNotExists<TEntity>(string indexName, bool unique, params string[] columns) where TEntity : BaseEntity
        {
            var tableName = NameCompatibilityManager.GetTableName(typeof(TEntity));
            if (!_createdTables.Contains(typeof(TEntity)))
            {
                if (!Schema.Table(tableName).Exists() || Schema.Table(tableName).Index(indexName).Exists())
                    return;
            }

            // The first column starts the builder and the loop appends the rest, so the usage
            // counter index orders StoreId, then PeriodKey.
            var builder = Create.Index(indexName).OnTable(tableName)
                .OnColumn(columns[0]).Ascending();
            for (var i = 1; i < columns.Length; i++)
                builder = builder.OnColumn(columns[i]).Ascending();

            var options = builder.WithOptions();
            if (unique)
                options.Unique();
            options.NonClustered();
        }

        public override void Up()
        {
            CreateTableIfNotExists<ChatbotKnowledgeEntry>();
            CreateTableIfNotExists<ChatbotConversation>();
            CreateTableIfNotExists<ChatbotMessage>();
            CreateTableIfNotExists<ChatbotLead>();
            CreateTableIfNotExists<ChatbotUsageCounter>();

            // Unique indexes allow only one conversation per guid and only one counter row per
            // store and period key.
            CreateIndexIfNotExists<ChatbotConversation>("UX_LS_SCB_Conversation_Guid", true, nameof(ChatbotConversation.ConversationGuid));
            CreateIndexIfNotExists<ChatbotUsageCounter>("UX_LS_SCB_UsageCounter_Store_Period", true, nameof(ChatbotUsageCounter.StoreId), nameof(ChatbotUsageCounter.PeriodKey));

            // Non-unique lookup indexes; column order matters, for example StoreId, LanguageId,
            // Active for knowledge entries.
            CreateIndexIfNotExists<ChatbotKnowledgeEntry>("IX_LS_SCB_KnowledgeEntry_Store_Lang_Active", false, nameof(ChatbotKnowledgeEntry.StoreId), nameof(ChatbotKnowledgeEntry.LanguageId), nameof(ChatbotKnowledgeEntry.Active));
            CreateIndexIfNotExists<ChatbotConversation>("IX_LS_SCB_Conversation_Store_LastMessage", false, nameof(ChatbotConversation.StoreId), nameof(ChatbotConversation.LastMessageOnUtc));
            CreateIndexIfNotExists<ChatbotMessage>("IX_LS_SCB_Message_Conversation", false, nameof(ChatbotMessage.ConversationId));
            CreateIndexIfNotExists<ChatbotLead>("IX_LS_SCB_Lead_Store_CreatedOn", false, nameof(ChatbotLead.StoreId), nameof(ChatbotLead.CreatedOnUtc));
        }

        public override void Down()
        {
        }
    }
}
