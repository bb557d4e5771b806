/*
 * Returns a copy of a DateTime cut to whole seconds with its Kind kept; for example, 10:15:30.789
 * becomes 10:15:30.000.
 */
using System;

namespace Lantedor.UnitSimulator.Common
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Note: This method destroy Milisecond and Ticks in the specified DateTime
        /// </summary>
        public static DateTime NullifyMs(this DateTime date)
        {
            date = new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second, date.Kind);

            return date;
        }
    }
}
