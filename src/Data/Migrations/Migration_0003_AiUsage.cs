/*
 * Update migration for the usage counter table that does nothing when the table is absent.
 * Otherwise it alters PeriodKey to a non-nullable string of at most 10 characters on every run,
 * and adds the AiMessages column only when it is missing. Down does nothing.
 */
using FluentMigrator.Builders.Alter;
using FluentMigrator.Builders.Alter.Column;
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping;
using Nop.Data.Migrations;
using Nop.Plugin.Misc.SalesChatbot.Domain;

namespace Nop.Plugin.Misc.SalesChatbot.Data.Migrations
{
    /// <summary>
    /// Asserts the period key column and adds the AI message counter column.
    /// </summary>
    [NopMigration("2026/07/14 10:00:00", "Nop.Plugin.Misc.SalesChatbot AI usage counters", MigrationProcessType.Update)]
    public class Migration_0003_AiUsage : FluentMigrator.Migration
    {
        public override void Down()
        {
        }

        public override void Up()
        {
            var tableName = NameCompatibilityManager.GetTableName(typeof(ChatbotUsageCounter));
            if (!Schema.Table(tableName).Exists())
                return;

            Alter.Table(tableName).AlterColumn(nameof(ChatbotUsageCounter.PeriodKey)).AsString(10).NotNullable();

            if (!Schema.Table(tableName).Column(nameof(ChatbotUsageCounter.AiMessages)).Exists())
            {
                // The default of 0 gives rows that already exist a value for the new non-nullable
                // column.
                Alter.Table(tableName).AddColumn(nameof(ChatbotUsageCounter.AiMessages)).AsInt32().NotNullable().WithDefaultValue(0);
            }
        }
    }
}
