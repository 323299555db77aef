/*
 * SendAsync returns a heartbeat outcome, while RunDueAsync returns no result.
 */
namespace Nop.Plugin.Misc.SalesChatbot.Licensing;

public interface ILicenseHeartbeatService
{
    Task<LicenseHeartbeatOutcome> SendAsync();

    Task RunDueAsync();
}
