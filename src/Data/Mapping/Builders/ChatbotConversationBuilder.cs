/*
 * Describes the database table that stores chatbot conversations. MapEntity adds one typed column
 * per ChatbotConversation property, taking each column name from the property name through nameof.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using Nop.Plugin.Misc.SalesChatbot.Domain;

namespace Nop.Plugin.Misc.SalesChatbot.Data.Mapping.Builders;

/// <summary>
/// Represents a chatbot conversation entity builder
/// </summary>
public class ChatbotConversationBuilder : NopEntityBuilder<ChatbotConversation>
{
    #region Methods

    /// <summary>
    /// Works only on the builder it is given, adding columns to the table being created and
    /// returning nothing.
    /// </summary>
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // Renaming a property renames its column through nameof. IpAddress holds up to 45
        // characters, which fits the longest textual IPv6 form, and it is the only column marked
        // nullable here.
        table
            .WithColumn(nameof(ChatbotConversation.ConversationGuid)).AsGuid().NotNullable()
            .WithColumn(nameof(ChatbotConversation.StoreId)).AsInt32()
            .WithColumn(nameof(ChatbotConversation.CustomerId)).AsInt32()
            .WithColumn(nameof(ChatbotConversation.LanguageId)).AsInt32()
            .WithColumn(nameof(ChatbotConversation.StatusId)).AsInt32()
            .WithColumn(nameof(ChatbotConversation.MessageCount)).AsInt32()
            .WithColumn(nameof(ChatbotConversation.IpAddress)).AsString(45).Nullable()
            .WithColumn(nameof(ChatbotConversation.CreatedOnUtc)).AsDateTime2()
            .WithColumn(nameof(ChatbotConversation.LastMessageOnUtc)).AsDateTime2();
    }

    #endregion
}
