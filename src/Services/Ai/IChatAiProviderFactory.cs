/*
 * Returns an IChatAiProvider for an integer provider id.
 */
namespace Nop.Plugin.Misc.SalesChatbot.Services.Ai;

public interface IChatAiProviderFactory
{
    IChatAiProvider GetProvider(int providerId);
}
