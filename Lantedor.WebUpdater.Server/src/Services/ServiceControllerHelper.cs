/*
 * Service recovery actions (what the service manager does when a service fails), as used by
 * RecoveryOption and RecoveryConfiguration.
 */
namespace Lantedor.WebUpdater.Services
{
    internal static class ServiceControllerHelper
    {
        public enum ActionType
        {
            None,
            Restart,
            Reboot,
            RunCommand
        }
    }
}
