/*
 * Contract for chatbot conversations and their messages: lookup by guid or id, creation with
 * store, customer, language and IP, appending messages tagged with a source, counting recent user
 * messages, and admin search, deletion and grouping of unanswered questions.
 */
using Nop.Core;
using Nop.Plugin.Misc.SalesChatbot.Domain;

namespace Nop.Plugin.Misc.SalesChatbot.Services;

public interface IChatbotConversationService
{
    Task<ChatbotConversation> GetByGuidAsync(Guid conversationGuid);

    Task<ChatbotConversation> GetByIdAsync(int conversationId);

    Task<ChatbotConversation> CreateAsync(int storeId, int customerId, int languageId, string ipAddress);

    /// <summary>
    /// The matched entry id and token counts default to zero, so callers with no matched entry or
    /// AI usage can omit them.
    /// </summary>
    Task<ChatbotMessage> AddMessageAsync(
        ChatbotConversation conversation,
        ChatbotMessageSource source,
        string text,
        int matchedEntryId = 0,
        int tokensIn = 0,
        int tokensOut = 0);

    Task<IList<ChatbotMessage>> GetMessagesAsync(int conversationId);

    Task<int> CountRecentUserMessagesAsync(int conversationId, DateTime sinceUtc);

    Task<IPagedList<ChatbotConversation>> SearchConversationsAsync(
        int storeId,
        DateTime? createdFromUtc = null,
        DateTime? createdToUtc = null,
        int pageIndex = 0,
        int pageSize = int.MaxValue);

    Task DeleteConversationAsync(ChatbotConversation conversation);

    Task<IList<ChatbotUnansweredGroup>> GetUnansweredGroupsAsync(
        int storeId,
        DateTime? fromUtc = null,
        DateTime? toUtc = null);
}
