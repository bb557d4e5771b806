using System;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Time
{
    public static class QuickDateTime
    {
        public static DateTime Now => DateTime.Now;
    }

    /// <summary>
    /// Whether the unit's clock has been synchronized (from NTP, GPS or the LPM server).
    /// </summary>
    public sealed class ClockSynchronization
    {
        public static ClockSynchronization Instance { get; } = new ClockSynchronization();

        public bool IsClockSynchronized { get; set; }
    }
}
