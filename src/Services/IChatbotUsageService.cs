/*
 * Per-store usage counters: this month's conversations and their increment, and AI usage as
 * today's messages and this month's estimated cost in micros.
 */
namespace Nop.Plugin.Misc.SalesChatbot.Services;

public interface IChatbotUsageService
{
    Task<int> GetConversationsThisMonthAsync(int storeId);

    Task IncrementConversationsAsync(int storeId);

    Task<(int aiMessagesToday, long estimatedCostMicrosThisMonth)> GetAiUsageAsync(int storeId);

    Task RecordAiUsageAsync(int storeId, int tokensIn, int tokensOut, long costMicros);
}
