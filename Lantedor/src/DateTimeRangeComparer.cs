using System;
using System.Collections.Generic;

namespace Lantedor
{
    /// <summary>
    /// Comparer for sorting objects implementing IDateTimeRange
    /// </summary>
    public class DateTimeRangeComparer : IComparer<IDateTimeRange>
    {
        /// <summary>
        /// Compares two IDateTimeRanges by StartTime; if both StartTime are equal
        /// then objects are compared by EndTime
        /// </summary>
        /// <param name="x">One object</param>
        /// <param name="y">The other object</param>
        public int Compare(IDateTimeRange x, IDateTimeRange y)
        {
            var startComparison = x.StartTime.CompareTo(y.StartTime);
            var endComparison = x.EndTime.CompareTo(y.EndTime);

            // Return value: Either -1, 0 or 1
            // This tells us if X comes before Y (Returns -1),
            // or both are equal (Returns 0),
            // or if the first comes after the second (Returns 1)

            // We convert the value to 0 or (-)3 (-3, 0, 3) so the StartTime has priority
            // while still having a 1 to break ties

            return
                (startComparison == 0 ? 0 : 3 * Math.Sign(startComparison)) +
                (endComparison == 0 ? 0 : Math.Sign(endComparison));
        }
    }
}
