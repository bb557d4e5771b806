/*
 * ExitWindowsEx action and modifier flags; EWX_LOGOFF is 0, so it is the action whenever no action
 * bit is set.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    public enum ExitWindowsExFlags
    {
        EWX_LOGOFF = 0,
        EWX_SHUTDOWN = 0x00000001,
        EWX_REBOOT = 0x00000002,
        EWX_FORCE = 0x00000004,
        EWX_POWEROFF = 0x00000008,
        EWX_FORCEIFHUNG = 0x00000010,
    }
}
