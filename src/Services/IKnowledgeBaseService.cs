/*
 * Contract for a store's knowledge entries: active entries per store and language, filtered admin
 * search, lookup by id or by question text, counting active entries, and insert, update and
 * delete.
 */
using Nop.Core;
using Nop.Plugin.Misc.SalesChatbot.Domain;

namespace Nop.Plugin.Misc.SalesChatbot.Services;

public interface IKnowledgeBaseService
{
    Task<IList<ChatbotKnowledgeEntry>> GetActiveEntriesAsync(int storeId, int languageId);

    /// <summary>
    /// Every filter except storeId is optional and defaults to null, and pageSize defaults to
    /// int.MaxValue.
    /// </summary>
    Task<IPagedList<ChatbotKnowledgeEntry>> SearchEntriesAsync(
        int storeId,
        string keywords = null,
        int? categoryId = null,
        bool? active = null,
        int? languageId = null,
        int pageIndex = 0,
        int pageSize = int.MaxValue);

    Task<ChatbotKnowledgeEntry> GetEntryByIdAsync(int entryId);

    Task<ChatbotKnowledgeEntry> FindByQuestionAsync(string question, int languageId, int storeId);

    Task<int> CountActiveEntriesAsync(int storeId);

    Task InsertEntryAsync(ChatbotKnowledgeEntry entry);

    Task UpdateEntryAsync(ChatbotKnowledgeEntry entry);

    Task DeleteEntryAsync(ChatbotKnowledgeEntry entry);
}
