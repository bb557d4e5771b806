/*
 * The Win32 SYSTEMTIME structure of the time zone information (TIME_ZONE_INFORMATION).
 */
using System.Runtime.InteropServices;

namespace Lantedor.TimeZoneUtils
{
    [StructLayout(LayoutKind.Sequential)]
    public struct SystemTime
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
}
