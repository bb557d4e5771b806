/*
 * Chooses what a monitor lookup returns when the window touches no monitor: nothing, the primary
 * monitor, or the nearest one.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    public enum MonitorFromWindow
    {
        MONITOR_DEFAULTTONULL = 0,
        MONITOR_DEFAULTTOPRIMARY = 1,
        MONITOR_DEFAULTTONEAREST = 2,
    }
}
