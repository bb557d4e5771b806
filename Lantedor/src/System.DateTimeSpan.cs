/*
 * An immutable start/end pair of DateTime values whose end is never before its start. It answers
 * inclusive containment questions, orders spans by start time only, and converts explicitly into a
 * DateTimeRange with the same bounds.
 */
using System;
using Lantedor.Utils;

namespace Lantedor
{
    public struct DateTimeSpan : IDateTimeSpan, IComparable<IDateTimeSpan>
    {
        public DateTime StartTime { get; }
        public DateTime EndTime { get; }
        public TimeSpan SpanBetweenBoundaries { get { return EndTime - StartTime; } }

        public DateTimeSpan(DateTime startTime, DateTime endTime)
        {
            // Equal bounds are allowed and give a zero-length span.
            if (endTime < startTime)
            {
                throw new ArgumentException("stop parameter must be greater or equal to start", nameof(endTime));
            }
            StartTime = startTime;
            EndTime = endTime;
        }

        public string ToString(bool detailed)
        {
            if (!detailed)
                return ToString();

            return $"{StartTime.ToLogTime(writeCompleteDate: true)} -> {EndTime.ToLogTime(writeCompleteDate: true)}";
        }

        public override string ToString()
        {
            return $"{StartTime.ToLogTime()} - {EndTime.ToLogTime()}";
        }

        public bool ContainsTime(DateTime dateTime)
        {
            // Both bounds are inclusive, so a span of 10:00 to 11:00 contains both 10:00 and
            // 11:00.
            return StartTime <= dateTime && dateTime <= EndTime;
        }

        public bool ContainsRange(IDateTimeSpan range)
        {
            return StartTime <= range.StartTime && range.EndTime <= EndTime;
        }

        public int CompareTo(IDateTimeSpan other)
        {
            // Ends are ignored, so 10:00–11:00 and 10:00–12:00 compare as equal (0).
            return StartTime.CompareTo(other.StartTime);
        }

        public static explicit operator DateTimeRange(DateTimeSpan self)
        {
            return new DateTimeRange(self.StartTime, self.EndTime);
        }
    }
}
