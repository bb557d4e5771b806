/*
 * Deployment outcomes: still busy, success, failure, or success needing a reboot.
 */
namespace Lantedor.Sharp.Firmware
{
    internal enum DeployStatusValue
    {
        BUSY = 0,
        OK = 1,
        FAIL = 2,
        OK_REBOOT = 3
    }
}
