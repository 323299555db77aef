/*
 * Tries an AI answer for one turn request, and tests a provider connection with explicit store,
 * model, key and URL.
 */
namespace Nop.Plugin.Misc.SalesChatbot.Services.Ai;

public interface IChatbotAiService
{
    Task<ChatbotAiTurnResult> TryAnswerAsync(ChatbotAiTurnRequest request);

    Task<bool> TestConnectionAsync(int storeId, int providerId, string modelId, string apiKey, string baseUrl);
}
