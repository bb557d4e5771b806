/*
 * Extension and static helpers over DateTime: formatting a time as hours and minutes for a given
 * culture, picking the earlier or later of two values, cutting off or rounding to a unit, and
 * comparing with a tolerance. All methods are stateless and independent of each other.
 * ToShortTimeStringEx is the only one that calls another: it passes the culture's
 * DateTimeFormatInfo to GetShortTimePatternFromLongTimePattern and formats with the pattern that
 * comes back. Every method that builds a new DateTime carries over the input's Kind, so a UTC
 * value stays UTC.
 */
using System;
using System.Globalization;

namespace Lantedor.Utils
{
    /// <summary>
    /// Static helper class that is used to handle the short hand timespan logic existing in Lantedor.Utils
    /// </summary>
    public static class DateTimeHelper
    {
        /// <summary>
        /// Lower bound built from OLE Automation date zero; the upper bound is simply
        /// DateTime.MaxValue.
        /// </summary>
        public static readonly DateTime OleDateTimeMin = DateTime.FromOADate(0);
        public static readonly DateTime OleDateTimeMax = DateTime.MaxValue;

        /// <summary>
        /// Returns a User-readable string of the current DateTime (only the time will be outputted without the date), not the soaked variety (this will give different results based on the operating system, culture and region information)
        /// </summary>
        /// <param name="dt">The DateTime which will be converted to a textual string.</param>
        /// <param name="culture">Information about a locale</param>
        /// <returns>A textual string of the DateTime</returns>
        public static string ToShortTimeStringEx(this DateTime dt, CultureInfo culture)
        {
            // The pattern is recomputed on every call. The culture's own ShortTimePattern is used
            // only when the long pattern has no usable hour-to-minute span.
            return dt.ToString(GetShortTimePatternFromLongTimePattern(culture.DateTimeFormat), culture);
        }


        /// <summary>
        /// Gets the short time pattern from a long time pattern. 
        /// </summary>
        /// <remarks>
        /// This method was created because we found that +60% of the culture do not have short time pattern (excluding seconds), in other word the following ToString("t") will give wrong result (without minutes or seconds)
        /// The inspirations of this algo came from CultureInfo
        /// <code>
        /// CultureInfo.GetCultureInfo("en-ZA").DateTimeFormat.ShortTimePattern == "h:mm tt"
        /// CultureInfo.GetCultureInfo("en-ZA").DateTimeFormat.LongTimePattern == "h:mm:ss tt"
        /// </code>
        /// versus
        /// <code>
        /// DateTimeHelper.GetShortTimePatternFromLongTimePattern(CultureInfo.GetCultureInfo("en-ZA").DateTimeFormat).Dump();
        /// </code>
        /// </remarks>
        /// <returns>A short-hand time pattern based on the culture provided. (Excludes the seconds)</returns>
        public static string GetShortTimePatternFromLongTimePattern(DateTimeFormatInfo dateTimeFormatInfo)
        {
            string longTimePattern = dateTimeFormatInfo.LongTimePattern;
            // Uppercasing lets 'h' or 'H' and 'm' or 'M' each be found with one search. The
            // indexes are then applied to the original pattern, so its casing, and with it 12- or
            // 24-hour display, is kept.
            string longTimePatternUpperCase = longTimePattern.ToUpper();
            // The span runs from the first hour letter to the last minute letter, so seconds and
            // anything after them drop out. The AM/PM designator is found separately, from the
            // first to the last 'T'.
            int startFormat = longTimePatternUpperCase.IndexOf('H');
            int endFormat = longTimePatternUpperCase.LastIndexOf('M');
            int startPeriod = longTimePatternUpperCase.IndexOf('T');
            int endPeriod = longTimePatternUpperCase.LastIndexOf('T');

            // Worked example for "h:mm:ss tt": the uppercase form is "H:MM:SS TT", with
            // startFormat 0, endFormat 3, startPeriod 8 and endPeriod 9. This gives "h:mm" plus a
            // space plus "tt", which is "h:mm tt".
            if (startFormat != -1 && endFormat != -1 && startFormat <= endFormat)
            {
                if (startPeriod == -1)
                {
                    return longTimePattern.Substring(startFormat, endFormat - startFormat + 1);
                }
                else
                {
                    // The designator is always placed after the time with one space, even when the
                    // long pattern puts it first.
                    return string.Format("{0} {1}", longTimePattern.Substring(startFormat, endFormat - startFormat + 1), longTimePattern.Substring(startPeriod, endPeriod - startPeriod + 1));
                }
            }
            else
            {
                // With no hour, no minute, or minutes before hours, fall back to the culture's own
                // short pattern.
                return dateTimeFormatInfo.ShortTimePattern;
            }
        }

        /// <summary>
        /// Gets the minimum DateTime between two DateTime
        /// </summary>
        /// <param name="a">First date</param>
        /// <param name="b">Second date</param>
        /// <returns>The minimum DateTime</returns>
        public static DateTime Min(DateTime a, DateTime b)
        {
            // DateTime comparison looks only at ticks, so on equal values b is returned even if
            // its Kind differs from a's.
            if (a < b)
                return a;
            else
                return b;
        }

        /// <summary>
        /// Gets the maximum DateTime between two DateTime
        /// </summary>
        /// <param name="a">First date</param>
        /// <param name="b">Second date</param>
        /// <returns>The maximum DateTime</returns>
        public static DateTime Max(DateTime a, DateTime b)
        {
            // As in Min, equal values return b.
            if (a > b)
                return a;
            else
                return b;
        }

        /// <summary>
        /// Truncates a DateTime at the specific TruncateTo unit
        /// </summary>
        /// <param name="dt">The DateTime about to be truncated</param>
        /// <param name="unit">The unit at which truncation will happen</param>
        public static DateTime Truncate(this DateTime dt, TruncateTo unit)
        {
            switch (unit)
            {
                case TruncateTo.Millisecond:
                    // Integer division drops the sub-millisecond ticks and multiplication scales
                    // back: 12345678 ticks / 10000 = 1234, times 10000 = 12340000.
                    return new DateTime((dt.Ticks / TimeSpan.TicksPerMillisecond) * TimeSpan.TicksPerMillisecond, dt.Kind);
            }
            // Any unit without a case above throws.
            throw new ArgumentOutOfRangeException("unit");
        }

        /// <summary>
        /// Truncate options
        /// </summary>
        public enum TruncateTo
        {
            Millisecond
        }

        /// <summary>
        /// Round at the specific RoundTo unit
        /// </summary>
        /// <param name="dt">The DateTime object about to be rounded</param>
        /// <param name="rt">The unit at which rounding will happen</param>
        public static DateTime Round(DateTime dt, RoundTo rt)
        {
            DateTime ReturnValue;

            switch (rt)
            {
                case RoundTo.Second:
                    // Rebuilding from components discards everything below the unit. Adding one
                    // unit when the discarded part is at least half rounds halves upward, so
                    // 10:15:29.500 becomes 10:15:30.
                    ReturnValue = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, dt.Kind);
                    if (dt.Millisecond >= 500)
                        ReturnValue = ReturnValue.AddSeconds(1);
                    break;
                case RoundTo.Minute:
                    ReturnValue = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, 0, dt.Kind);
                    // 30 seconds or more rounds up, so 10:15:30 becomes 10:16:00. The Add methods
                    // carry into the next hour or day as needed.
                    if (dt.Second >= 30)
                        ReturnValue = ReturnValue.AddMinutes(1);
                    break;
                case RoundTo.Hour:
                    ReturnValue = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, 0, 0, dt.Kind);
                    if (dt.Minute >= 30)
                        ReturnValue = ReturnValue.AddHours(1);
                    break;
                case RoundTo.Day:
                    ReturnValue = new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0, dt.Kind);
                    // Noon or later moves to the next midnight. AddDays throws
                    // ArgumentOutOfRangeException if that would pass DateTime.MaxValue.
                    if (dt.Hour >= 12)
                        ReturnValue = ReturnValue.AddDays(1);
                    break;
                case RoundTo.Millisecond:
                    ReturnValue = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, dt.Millisecond, dt.Kind);
                    if (dt.Ticks % TimeSpan.TicksPerMillisecond >= TimeSpan.TicksPerMillisecond / 2)
                        ReturnValue = ReturnValue.AddMilliseconds(1);
                    break;
                default:
                    ReturnValue = default(DateTime);
                    break;
            }

            return ReturnValue;
        }

        /// <summary>
        /// Round options
        /// </summary>
        public enum RoundTo
        {
            Millisecond,
            Second,
            Minute,
            Hour,
            Day
        }

        /// <summary>
        /// Compares two DateTime values, considering them equal when their difference is below the given accuracy
        /// </summary>
        /// <param name="first"> The first date to test</param>
        /// <param name="second"> The second date to test</param>
        /// <param name="accuracyInMilliSecond"> Accuracy used to compare the two DateTime</param>
        /// <returns>True, if the two date compare validates the accuracy, false otherwise</returns>
        public static bool FuzzyEquals(this DateTime first, DateTime second, int accuracyInMilliSecond)
        {
            // Calling Duration() on both sides makes the test symmetric and treats a negative
            // accuracy like its positive value.
            TimeSpan accuracy = new TimeSpan(0, 0, 0, 0, accuracyInMilliSecond);
            // The test is strictly less than: with accuracy 4, values 3 ms apart count as equal
            // but values exactly 4 ms apart do not.
            return ((first - second).Duration() < accuracy.Duration());
        }

        /// <summary>
        /// Fuzzy comparison helper for SQL Server 1/300th of a second accuracy (4 millisecond)
        /// </summary>
        /// <param name="first"> The first date to test</param>
        /// <param name="second"> The second date to test</param>
        /// <returns>True, if the two date compare validates the accuracy, false otherwise</returns>
        public static bool FuzzyEqualsSQL(this DateTime first, DateTime second)
        {
            // Fixed tolerance of 4 ms, with the same strict bound as FuzzyEquals.
            return first.FuzzyEquals(second, 4);
        }
    }
}
