/*
 * Restart choices; the first four equal EWX_ flag values, while Suspend and Hibernate are
 * negative.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.IO
{
    public enum RestartOptions
    {
        LogOff = 0x00000000,
        PowerOff = 0x00000008,
        Reboot = 0x00000002,
        ShutDown = 0x00000001,
        Suspend = -1,
        Hibernate = -2
    }
}
