/*
 * Extension helpers that scale and divide TimeSpan values through their 100-nanosecond ticks, and
 * build TimeSpans from fractional units with rounding. Every result goes back to whole ticks, so
 * any fraction of a tick is lost.
 */
using System;

namespace EvoInterfaceControl.Utilities
{
    public static class TimeSpanUtilities
    {
        public static double DivideBy(this TimeSpan timeSpan1, TimeSpan timeSpan2)
        {
            // Returns the ratio of tick counts as a double; a zero divisor span gives infinity or
            // NaN instead of an exception.
            return (1.0 * timeSpan1.Ticks) / (1.0 * timeSpan2.Ticks);
        }

        public static TimeSpan DivideBy(this TimeSpan timeSpan1, double divisor)
        {
            // The quotient is truncated toward zero to whole ticks.
            return TimeSpan.FromTicks((long)(timeSpan1.Ticks / divisor));
        }

        public static TimeSpan DivideBy(this TimeSpan timeSpan1, int divisor)
        {
            // This is long-by-int integer division, truncated, and a zero divisor throws
            // DivideByZeroException.
            return TimeSpan.FromTicks((long)(timeSpan1.Ticks / divisor));
        }

        public static TimeSpan FromMicroseconds(double microseconds)
        {
            // One microsecond is 10 ticks, and adding 0.5 before the cast rounds positive values
            // to the nearest tick: 2.46 µs gives 24.6 + 0.5, which becomes 25 ticks.
            return TimeSpan.FromTicks((long) (microseconds * 1e-6 * 1e7 + 0.5));
        }

        public static TimeSpan FromMillisecondsAccurate(double milliSeconds)
        {
            return TimeSpan.FromTicks((long)(milliSeconds * 1e-3 * 1e7 + 0.5));
        }

        public static TimeSpan FromSecondsAccurate(double seconds)
        {
            return TimeSpan.FromTicks((long)(seconds * 1e7 + 0.5));
        }

        public static TimeSpan Max(TimeSpan timeSpan1, TimeSpan timeSpan2)
        {
            return timeSpan1 > timeSpan2 ? timeSpan1 : timeSpan2;
        }

        public static TimeSpan Min(TimeSpan timeSpan1, TimeSpan timeSpan2)
        {
            return timeSpan1 < timeSpan2 ? timeSpan1 : timeSpan2;
        }

        public static TimeSpan MultiplyBy(this TimeSpan timeSpan, double factor)
        {
            // The result is truncated, not rounded; for example, 15 ticks × 0.5 gives 7 ticks.
            return TimeSpan.FromTicks((long)(factor * timeSpan.Ticks));
        }

        public static TimeSpan MultiplyBy(this TimeSpan timeSpan, int factor)
        {
            // The int factor is widened to long before multiplying, so the product is limited only
            // by the range of long ticks.
            return TimeSpan.FromTicks(factor * timeSpan.Ticks);
        }

        public static TimeSpan MultiplyBy(this TimeSpan timeSpan, long factor)
        {
            return TimeSpan.FromTicks(factor * timeSpan.Ticks);
        }
    }
}
