/*
 * Contract each vendor backend implements to answer one ChatAiRequest.
 */
namespace Nop.Plugin.Misc.SalesChatbot.Services.Ai;

public interface IChatAiProvider
{
    Task<ChatAiResult> CompleteAsync(ChatAiRequest request, CancellationToken cancellationToken);
}
