/*
 * Turns a visitor message into an engine result, optionally using role/text history and an
 * overriding operation mode; PreviewAiAsync returns an AI turn result.
 */
using Nop.Plugin.Misc.SalesChatbot.Domain;
using Nop.Plugin.Misc.SalesChatbot.Services.Ai;

namespace Nop.Plugin.Misc.SalesChatbot.Services;

public interface IChatbotEngineService
{
    Task<ChatbotEngineResult> EvaluateAsync(string text, int storeId, int languageId, IList<(string Role, string Text)> history = null, ChatbotOperationMode? modeOverride = null);

    Task<ChatbotAiTurnResult> PreviewAiAsync(string text, int storeId, int languageId);
}
