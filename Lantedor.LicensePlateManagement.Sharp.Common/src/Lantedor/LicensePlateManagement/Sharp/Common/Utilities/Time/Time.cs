using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Time
{
    /// <summary>
    /// Sets the unit's clock (Windows' SetSystemTime).
    /// </summary>
    public static class Time
    {
        /// <summary>
        /// Sets the clock to the time (a local or unspecified time is taken as local).
        /// </summary>
        public static void SetWindowsDateTime(DateTime dateTime)
        {
            var utc = dateTime.ToUniversalTime();
            var systemTime = new SystemTime
            {
                Year = (ushort)utc.Year,
                Month = (ushort)utc.Month,
                DayOfWeek = (ushort)utc.DayOfWeek,
                Day = (ushort)utc.Day,
                Hour = (ushort)utc.Hour,
                Minute = (ushort)utc.Minute,
                Second = (ushort)utc.Second,
                Milliseconds = (ushort)utc.Millisecond
            };

            if (!SetSystemTime(ref systemTime))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// Moves the clock by the offset (in seconds) and returns the time it was set to.
        /// </summary>
        public static DateTime SynchronizeDateTime(double offset)
        {
            var time = DateTime.Now.AddSeconds(offset);
            SetWindowsDateTime(time);
            return time;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SystemTime
        {
            public ushort Year;
            public ushort Month;
            public ushort DayOfWeek;
            public ushort Day;
            public ushort Hour;
            public ushort Minute;
            public ushort Second;
            public ushort Milliseconds;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetSystemTime(ref SystemTime systemTime);
    }
}
