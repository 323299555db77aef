/*
 * Builds a ChatbotSetupStatus for the store with the given id.
 */
namespace Nop.Plugin.Misc.SalesChatbot.Services.Onboarding;

public interface IChatbotSetupStatusService
{
    Task<ChatbotSetupStatus> GetSetupStatusAsync(int storeId);
}
