/*
 * Read side of the status LED state for the health monitor: whether the plate reader reported
 * itself running (SetStatusPlatereader), as LedModes holds it.
 */
namespace Lantedor.Sharp.Hal
{
    public static class StatusLedManager
    {
        public static bool GetPlatereaderRunning()
        {
            return LedModes.PlatereaderRunning;
        }
    }
}
