using System;
using System.Collections.Generic;
using System.Linq;

namespace Lantedor
{
    public static class DateTimeExtensions
    {
        public static bool ExclusiveContains(this IDateTimeRange self, DateTime time)
        {
            return self.ContainsTime(time) && time != self.StartTime && time != self.EndTime;
        }

        public static List<DateTimeRange> Flatten(this IEnumerable<DateTimeRange> list1)
        {
            var list = list1.OrderBy(x => x.StartTime).ToList();
            var returnList = new List<DateTimeRange>();

            if (list.Any())
            {
                var range = new DateTimeRange(list.First());

                foreach (var range2 in list.Skip(1))
                {
                    if (range.EndTime >= range2.StartTime)
                    {
                        range.EndTime = range.EndTime > range2.EndTime ? range.EndTime : range2.EndTime;
                        continue;
                    }

                    if (range.SpanBetweenBoundaries != TimeSpan.Zero)
                    {
                        returnList.Add(range);
                    }

                    range = new DateTimeRange(range2);
                }

                if (range.SpanBetweenBoundaries != TimeSpan.Zero)
                {
                    returnList.Add(range);
                }
            }

            return returnList;
        }

        /// <summary>
        /// Union operator for overlay of ranges
        /// - 09 ------- 12
        /// +         14---- 17
        /// = the list of dates marked [09, 12], [14, 17]
        /// </summary>
        public static List<DateTimeRange> Merge(this IList<DateTimeRange> list1, IList<DateTimeRange> list2)
        {
            if (list2 == null || list2.Count == 0)
            {
                return list1.Flatten();
            }

            var list = list1.ToList().Concat(list2.ToList()).ToList();

            return list.Flatten();
        }

        /// <summary>
        /// Intersect operator
        /// 09 ------- 12
        /// +   10 ------- 14
        /// = the list of dates marked [10, 12]
        /// </summary>
        public static List<DateTimeRange> Intersection(this IEnumerable<DateTimeRange> list1,
            IList<DateTimeRange> list2)
        {
            if (list2 == null || list2.Count == 0)
            {
                return new List<DateTimeRange>();
            }

            IList<DateTimeRange> returnList = new List<DateTimeRange>();
            var e2 = list2.Flatten().GetEnumerator();
            e2.MoveNext();

            // iterate the first list and compare then with the current from list 2
            foreach (var e1 in list1.Flatten())
            {
                while (e2.Current != null && e1.EndTime > e2.Current.StartTime)
                {
                    var candidate = e1.Intersection(e2.Current);

                    if (candidate != null && candidate.SpanBetweenBoundaries != TimeSpan.Zero)
                    {
                        returnList.Add(candidate);
                    }

                    if (e1.EndTime <= e2.Current.EndTime)
                    {
                        break;
                    }

                    if (!e2.MoveNext())
                    {
                        e2.Dispose();
                        return returnList.Flatten();
                    }
                }
            }

            e2.Dispose();
            return returnList.Flatten();
        }

        /// <summary>
        /// GetComplement
        /// </summary>
        public static List<DateTimeRange> Complement(
            this IList<DateTimeRange> list1,
            IList<DateTimeRange> list2)
        {
            if (list2 == null || list2.Count == 0)
            {
                return new List<DateTimeRange>();
            }

            if (list1.Count == 0)
            {
                return list2.Flatten();
            }

            var complementedList = list1.Complement();

            return complementedList.Intersection(list2);
        }

        /// <summary>
        /// Get a list of DateTimeRange which complements each of the list DateTimeRange
        /// for instance 
        /// In: 09 ------------- 12
        ///                         14 ------------- 17
        /// Out(complement): 00 -- 09, 12 -- 14, 17 -- 24
        /// The ranges returned by the function are always defined on [DateTime.MIN, DateTime.MAX]
        /// </summary>
        public static IEnumerable<DateTimeRange> Complement(this IEnumerable<DateTimeRange> list)
        {
            var flattenList = list.Flatten();

            var enumList1 = flattenList.GetEnumerator();

            if (!enumList1.MoveNext() || enumList1.Current == null)
            {
                enumList1.Dispose();
                yield return new DateTimeRange(DateTime.MinValue, DateTime.MaxValue);
                yield break;
            }
            else if (enumList1.Current.StartTime != DateTime.MinValue)
            {
                yield return new DateTimeRange(DateTime.MinValue, enumList1.Current.StartTime);
            }

            var previousEnd = enumList1.Current.EndTime;
            while (enumList1.MoveNext() && enumList1.Current != null)
            {
                yield return new DateTimeRange(previousEnd, enumList1.Current.StartTime);
                previousEnd = enumList1.Current.EndTime;
            }

            if (previousEnd != DateTime.MaxValue)
            {
                yield return new DateTimeRange(previousEnd, DateTime.MaxValue);
            }

            enumList1.Dispose();
        }

        /// <summary>
        /// Simplifies a provided list of DateTimeRange objects by combining contiguous ranges that are close to
        /// each other, within a specified minimum timespan gap. The method modifies the list by merging relevant
        /// time intervals to create fewer, more extensive ranges while maintaining the continuity of the provided data.
        /// </summary>
        /// <param name="list1">The list of DateTimeRange objects that need to be simplified. Each range represents a contiguous time interval.</param>
        /// <param name="minimumSpanBetweenRanges">The minimum timespan used to determine whether adjacent or overlapping ranges should be combined.</param>
        /// <returns>A list of simplified DateTimeRange objects where contiguous ranges that satisfy the minimum span condition have been merged.</returns>
        public static List<DateTimeRange> Simplify(this IList<DateTimeRange> list1, TimeSpan minimumSpanBetweenRanges)
        {
            var returnList = new List<DateTimeRange>();
            if (!list1.Any())
                return returnList;

            DateTimeRange flattenedDate = null;

            foreach (var range in list1.OrderBy(x => x.StartTime))
            {
                if (flattenedDate == null)
                {
                    flattenedDate = range;
                }
                else if (range.StartTime - flattenedDate.EndTime < minimumSpanBetweenRanges)
                {
                    flattenedDate = new DateTimeRange(flattenedDate.StartTime, flattenedDate.EndTime < range.EndTime ? range.EndTime : flattenedDate.EndTime);
                }
                else
                {
                    returnList.Add(flattenedDate);
                    flattenedDate = range;
                }
            }

            returnList.Add(flattenedDate);

            return returnList;
        }
    }
}
