/*
 * Defines the table for chatbot messages, with columns that tie each message to its conversation
 * and record its text and token counts.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using Nop.Plugin.Misc.SalesChatbot.Domain;

namespace Nop.Plugin.Misc.SalesChatbot.Data.Mapping.Builders;

public class ChatbotMessageBuilder : NopEntityBuilder<ChatbotMessage>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // Text is required and unbounded because its length is int.MaxValue. The per-message token
        // counts are Int32 columns.
        table
            .WithColumn(nameof(ChatbotMessage.ConversationId)).AsInt32()
            .WithColumn(nameof(ChatbotMessage.SourceId)).AsInt32()
            .WithColumn(nameof(ChatbotMessage.Text)).AsString(int.MaxValue).NotNullable()
            .WithColumn(nameof(ChatbotMessage.MatchedEntryId)).AsInt32()
            .WithColumn(nameof(ChatbotMessage.TokensIn)).AsInt32()
            .WithColumn(nameof(ChatbotMessage.TokensOut)).AsInt32()
            .WithColumn(nameof(ChatbotMessage.CreatedOnUtc)).AsDateTime2();
    }
}
