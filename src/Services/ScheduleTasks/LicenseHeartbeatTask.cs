/*
 * Scheduler entry point for the license heartbeat: each run only awaits the heartbeat service's
 * RunDueAsync. The task holds no state of its own, so any choice of what runs rests with that
 * service.
 */
using Nop.Plugin.Misc.SalesChatbot.Licensing;
using Nop.Services.ScheduleTasks;

namespace Nop.Plugin.Misc.SalesChatbot.Services.ScheduleTasks;

/// <summary>
/// Represents a schedule task for the Sales Chatbot plugin.
/// </summary>
public class LicenseHeartbeatTask : IScheduleTask
{
    #region Fields

    private readonly ILicenseHeartbeatService _heartbeatService;

    #endregion

    #region Ctor

    public LicenseHeartbeatTask(ILicenseHeartbeatService heartbeatService)
    {
        _heartbeatService = heartbeatService;
    }

    #endregion

    #region Methods

    public async Task ExecuteAsync()
    {
        await _heartbeatService.RunDueAsync();
    }

    #endregion
}
