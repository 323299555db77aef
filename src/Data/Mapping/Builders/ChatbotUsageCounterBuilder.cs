/*
 * Defines the per-store usage counter table, keyed by a period string and holding totals for
 * conversations, messages, tokens and cost.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using Nop.Plugin.Misc.SalesChatbot.Domain;

namespace Nop.Plugin.Misc.SalesChatbot.Data.Mapping.Builders;

public class ChatbotUsageCounterBuilder : NopEntityBuilder<ChatbotUsageCounter>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // PeriodKey holds at most 10 characters. The token and cost totals are Int64, so they can
        // go beyond the Int32 range of a single message's token columns. Conversations and
        // AiMessages stay Int32.
        table
            .WithColumn(nameof(ChatbotUsageCounter.StoreId)).AsInt32()
            .WithColumn(nameof(ChatbotUsageCounter.PeriodKey)).AsString(10).NotNullable()
            .WithColumn(nameof(ChatbotUsageCounter.Conversations)).AsInt32()
            .WithColumn(nameof(ChatbotUsageCounter.AiMessages)).AsInt32()
            .WithColumn(nameof(ChatbotUsageCounter.AiTokensIn)).AsInt64()
            .WithColumn(nameof(ChatbotUsageCounter.AiTokensOut)).AsInt64()
            .WithColumn(nameof(ChatbotUsageCounter.EstimatedCostMicros)).AsInt64()
            .WithColumn(nameof(ChatbotUsageCounter.UpdatedOnUtc)).AsDateTime2();
    }
}
