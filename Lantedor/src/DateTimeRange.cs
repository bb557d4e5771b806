/*
 * Time ranges: IDateTimeSpan (immutable start/end, see DateTimeSpan), IDateTimeRange and the
 * mutable DateTimeRange class the range algebra of DateTimeExtensions works on. Both bounds are
 * inclusive.
 */
using System;
using Lantedor.Utils;

namespace Lantedor
{
    public interface IDateTimeSpan
    {
        DateTime StartTime { get; }
        DateTime EndTime { get; }
    }

    public interface IDateTimeRange
    {
        DateTime StartTime { get; }
        DateTime EndTime { get; }
        bool ContainsTime(DateTime dateTime);
    }

    public class DateTimeRange : IDateTimeRange
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }

        public TimeSpan SpanBetweenBoundaries
        {
            get { return EndTime - StartTime; }
        }

        public DateTimeRange(DateTime startTime, DateTime endTime)
        {
            StartTime = startTime;
            EndTime = endTime;
        }

        public DateTimeRange(IDateTimeRange other)
            : this(other.StartTime, other.EndTime)
        {
        }

        public bool ContainsTime(DateTime dateTime)
        {
            return StartTime <= dateTime && dateTime <= EndTime;
        }

        /// <summary>
        /// Gets the part of time both ranges cover, or null when they do not meet.
        /// </summary>
        public DateTimeRange Intersection(IDateTimeRange other)
        {
            var start = StartTime > other.StartTime ? StartTime : other.StartTime;
            var end = EndTime < other.EndTime ? EndTime : other.EndTime;
            return start <= end ? new DateTimeRange(start, end) : null;
        }

        public override string ToString()
        {
            return string.Format("{0} - {1}", StartTime.ToLogTime(), EndTime.ToLogTime());
        }
    }

    /// <summary>
    /// A time as written in logs: the time of day with milliseconds, and the date before it when
    /// asked for; "null" for no time.
    /// </summary>
    public struct LogTime
    {
        private readonly DateTime? m_dateTime;
        private readonly bool m_writeCompleteDate;

        public LogTime(DateTime? dateTime, bool writeCompleteDate)
        {
            m_dateTime = dateTime;
            m_writeCompleteDate = writeCompleteDate;
        }

        public override string ToString()
        {
            if (!m_dateTime.HasValue)
            {
                return "null";
            }

            return m_dateTime.Value.ToString(m_writeCompleteDate ? "yyyy-MM-dd HH:mm:ss.fff" : "HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
