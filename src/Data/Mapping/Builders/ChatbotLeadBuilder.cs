/*
 * Defines the database table for chatbot leads, giving each lead property a typed column in the
 * schema that the migration creates.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using Nop.Plugin.Misc.SalesChatbot.Domain;

namespace Nop.Plugin.Misc.SalesChatbot.Data.Mapping.Builders;

public class ChatbotLeadBuilder : NopEntityBuilder<ChatbotLead>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // Name and Email are required, while Phone, Message and IpAddress may be null. IpAddress
        // is 45 characters wide, enough for the longest text form of an IPv6 address, and
        // int.MaxValue makes Message an unbounded text column.
        table
            .WithColumn(nameof(ChatbotLead.StoreId)).AsInt32()
            .WithColumn(nameof(ChatbotLead.ConversationId)).AsInt32()
            .WithColumn(nameof(ChatbotLead.Name)).AsString(128).NotNullable()
            .WithColumn(nameof(ChatbotLead.Email)).AsString(255).NotNullable()
            .WithColumn(nameof(ChatbotLead.Phone)).AsString(32).Nullable()
            .WithColumn(nameof(ChatbotLead.Message)).AsString(int.MaxValue).Nullable()
            .WithColumn(nameof(ChatbotLead.StatusId)).AsInt32()
            .WithColumn(nameof(ChatbotLead.IpAddress)).AsString(45).Nullable()
            .WithColumn(nameof(ChatbotLead.CreatedOnUtc)).AsDateTime2();
    }
}
