/*
 * Describes the table for chatbot knowledge entries. MapEntity adds one typed column per
 * ChatbotKnowledgeEntry property. Keyword, synonym and button lists are stored as JSON text, and
 * links to a product, category and topic are stored as integer ids.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using Nop.Plugin.Misc.SalesChatbot.Domain;

namespace Nop.Plugin.Misc.SalesChatbot.Data.Mapping.Builders;

/// <summary>
/// Represents a chatbot knowledge entry entity builder
/// </summary>
public class ChatbotKnowledgeEntryBuilder : NopEntityBuilder<ChatbotKnowledgeEntry>
{
    #region Methods

    /// <summary>
    /// Only adds columns to the passed builder. Column names follow the entity's property names
    /// through nameof, so renaming a property renames its column.
    /// </summary>
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // Question is capped at 300 characters and, like AnswerHtml, is explicitly not nullable.
        // The three JSON columns use int.MaxValue as length to ask for unbounded text. They may be
        // null, which matches seed records that have no buttons.
        table
            .WithColumn(nameof(ChatbotKnowledgeEntry.Question)).AsString(300).NotNullable()
            .WithColumn(nameof(ChatbotKnowledgeEntry.AnswerHtml)).AsString(int.MaxValue).NotNullable()
            .WithColumn(nameof(ChatbotKnowledgeEntry.KeywordsJson)).AsString(int.MaxValue).Nullable()
            .WithColumn(nameof(ChatbotKnowledgeEntry.SynonymsJson)).AsString(int.MaxValue).Nullable()
            .WithColumn(nameof(ChatbotKnowledgeEntry.ButtonsJson)).AsString(int.MaxValue).Nullable()
            .WithColumn(nameof(ChatbotKnowledgeEntry.CategoryId)).AsInt32()
            .WithColumn(nameof(ChatbotKnowledgeEntry.LanguageId)).AsInt32()
            .WithColumn(nameof(ChatbotKnowledgeEntry.LinkedProductId)).AsInt32()
            .WithColumn(nameof(ChatbotKnowledgeEntry.LinkedCategoryId)).AsInt32()
            .WithColumn(nameof(ChatbotKnowledgeEntry.LinkedTopicId)).AsInt32()
            .WithColumn(nameof(ChatbotKnowledgeEntry.Active)).AsBoolean()
            .WithColumn(nameof(ChatbotKnowledgeEntry.DisplayOrder)).AsInt32()
            .WithColumn(nameof(ChatbotKnowledgeEntry.StoreId)).AsInt32()
            .WithColumn(nameof(ChatbotKnowledgeEntry.CreatedOnUtc)).AsDateTime2()
            .WithColumn(nameof(ChatbotKnowledgeEntry.UpdatedOnUtc)).AsDateTime2();
    }

    #endregion
}
