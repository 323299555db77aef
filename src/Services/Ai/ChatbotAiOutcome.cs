/*
 * Possible results of an AI attempt; values are implicit, so Success is zero.
 */
namespace Nop.Plugin.Misc.SalesChatbot.Services.Ai;

public enum ChatbotAiOutcome
{
    Success,
    NotEnabled,
    NoApiKey,
    DailyCapReached,
    SpendCapReached,
    ProviderError
}
