/*
 * Contract for lead records: insert, fetch, update and delete, admin search by status and
 * keywords, and counts of leads per conversation, or per IP address or store since a given UTC
 * time.
 */
using Nop.Core;
using Nop.Plugin.Misc.SalesChatbot.Domain;

namespace Nop.Plugin.Misc.SalesChatbot.Services;

public interface IChatbotLeadService
{
    Task InsertLeadAsync(ChatbotLead lead);

    Task<ChatbotLead> GetLeadByIdAsync(int leadId);

    Task UpdateLeadAsync(ChatbotLead lead);

    Task DeleteLeadAsync(ChatbotLead lead);

    /// <summary>
    /// pageSize defaults to int.MaxValue, so a call without paging arguments asks for a single page
    /// of that size.
    /// </summary>
    Task<IPagedList<ChatbotLead>> SearchLeadsAsync(
        int storeId,
        int? statusId = null,
        string keywords = null,
        int pageIndex = 0,
        int pageSize = int.MaxValue);

    Task<int> CountRecentLeadsByIpAsync(string ipAddress, DateTime sinceUtc);

    Task<int> CountLeadsByConversationAsync(int conversationId);

    Task<int> CountRecentLeadsByStoreAsync(int storeId, DateTime sinceUtc);
}
