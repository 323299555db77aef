/*
 * Per-store license queries: overall status, whether starting conversations or activating
 * knowledge is locked, and trial usage as used/limit pairs, plus a synchronous InvalidateCache
 * method.
 */
namespace Nop.Plugin.Misc.SalesChatbot.Licensing;

public interface ISalesChatbotLicenseService
{
    Task<SalesChatbotLicenseStatus> GetStatusAsync();

    Task<bool> IsStoreLicensedAsync(int storeId);

    Task<bool> IsConversationStartLockedAsync(int storeId);

    Task<bool> IsKnowledgeActivationLockedAsync(int storeId);

    Task<(int Used, int Limit)> GetTrialConversationUsageAsync(int storeId);

    Task<(int Used, int Limit)> GetTrialKnowledgeUsageAsync(int storeId);

    void InvalidateCache();
}
