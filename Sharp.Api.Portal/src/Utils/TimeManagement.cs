/*
 * Reports the clock as UTC and sets the Windows system clock through the kernel32 SetSystemTime
 * call, unless the hardware abstraction says the platform cannot update its clock.
 */
using System;
using System.Runtime.InteropServices;
using Sharp.Hal.Emulator;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Utils
{
    internal static class TimeManagement
    {
        /// <summary>
        /// Mirrors the Win32 SYSTEMTIME layout: eight 16-bit fields in this order, so they must not
        /// be reordered or resized.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Systemtime
        {
            public Int16 wYear;
            public Int16 wMonth;
            public Int16 wDayOfWeek;
            public Int16 wDay;
            public Int16 wHour;
            public Int16 wMinute;
            public Int16 wSecond;
            public Int16 wMilliseconds;
        }

        [DllImport("kernel32.dll", EntryPoint = "SetSystemTime", SetLastError = true)]
        private extern static bool SetSystemTime(ref Systemtime theDateTime);

        /// <summary>
        /// This method is called to get the current time of the sharp.
        /// </summary>
        /// <returns></returns>
        public static DateTime GetSharpTime()
        {
            return DateTime.UtcNow;
        }

        /// <summary>
        /// This method sets the time of the Sharp
        /// </summary>
        /// <param name="dateTime"></param>
        public static void SetSharpTime(DateTime dateTime)
        {
            if (!HardwareAbstractionFactory.Current.CanUpdateClock)
            {
                Lantedor.LicensePlateManagement.Logger.Log.LogWarning("TimeManagement", "Local clock synchronization skipped on this platform.");
                return;
            }

            // Fields are copied without any conversion by DateTime.Kind, and SetSystemTime treats
            // them as UTC, so passing a local time sets the clock off by the UTC offset.
            Systemtime systemtime = new Systemtime();
            systemtime.wYear = (Int16)dateTime.Year;
            systemtime.wMonth = (Int16)dateTime.Month;
            systemtime.wDay = (Int16)dateTime.Day;
            // DayOfWeek numbers Sunday as 0, the same as SYSTEMTIME.
            systemtime.wDayOfWeek = (Int16)dateTime.DayOfWeek;
            systemtime.wHour = (Int16)dateTime.Hour;
            systemtime.wMinute = (Int16)dateTime.Minute;
            systemtime.wSecond = (Int16)dateTime.Second;
            systemtime.wMilliseconds = (Int16)dateTime.Millisecond;

            SetSystemTime(ref systemtime);
        }
    }
}
