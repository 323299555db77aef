/*
 * Exposes one parameterless asynchronous RunAsync method with no result value.
 */
namespace Nop.Plugin.Misc.SalesChatbot.Services.ScheduleTasks;

public interface IChatbotCleanupService
{
    Task RunAsync();
}
