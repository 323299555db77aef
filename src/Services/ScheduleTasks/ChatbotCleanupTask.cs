/*
 * Scheduler entry point for conversation cleanup: each run only awaits the cleanup service's
 * RunAsync. The task holds no state, so retention and batching are handled in that service.
 */
using Nop.Services.ScheduleTasks;

namespace Nop.Plugin.Misc.SalesChatbot.Services.ScheduleTasks;

/// <summary>
/// Represents a schedule task for the Sales Chatbot plugin.
/// </summary>
public class ChatbotCleanupTask : IScheduleTask
{
    #region Fields

    private readonly IChatbotCleanupService _cleanupService;

    #endregion

    #region Ctor

    public ChatbotCleanupTask(IChatbotCleanupService cleanupService)
    {
        _cleanupService = cleanupService;
    }

    #endregion

    #region Methods

    public async Task ExecuteAsync()
    {
        await _cleanupService.RunAsync();
    }

    #endregion
}
