/*
 * Provides TimeSpan helpers that convert, scale and divide durations by working directly on their
 * 100-nanosecond ticks.
 */
using System;

namespace Lantedor.CameraExposureUtilities
{
    public static class TimeSpanUtilities
    {
        /// <summary>
        /// Returns the plain ratio of two durations; a zero divisor gives infinity or NaN rather
        /// than throwing, because this is floating-point division.
        /// </summary>
        public static double DivideBy(this TimeSpan timeSpan1, TimeSpan timeSpan2) => (double)timeSpan1.Ticks / timeSpan2.Ticks;
        public static TimeSpan DivideBy(this TimeSpan timeSpan1, double divisor) => TimeSpan.FromTicks((long)(timeSpan1.Ticks / divisor));
        /// <summary>
        /// Integer division truncates toward zero, so any remainder ticks are dropped.
        /// </summary>
        public static TimeSpan DivideBy(this TimeSpan timeSpan1, int divisor) => TimeSpan.FromTicks(timeSpan1.Ticks / divisor);
        /// <summary>
        /// There are ten ticks per microsecond, and adding 0.5 before the cast rounds non-negative
        /// values to the nearest tick: 1.26 µs gives 12.6 + 0.5, which becomes 13 ticks.
        /// </summary>
        public static TimeSpan FromMicroseconds(double microseconds) => TimeSpan.FromTicks((long)(microseconds * 1e-6 * 1e7 + 0.5));
        public static TimeSpan FromMillisecondsAccurate(double milliSeconds) => TimeSpan.FromTicks((long)(milliSeconds * 1e-3 * 1e7 + 0.5));
        public static TimeSpan FromSecondsAccurate(double seconds) => TimeSpan.FromTicks((long)(seconds * 1e7 + 0.5));

        public static TimeSpan Max(TimeSpan timeSpan1, TimeSpan timeSpan2) => timeSpan1 > timeSpan2 ? timeSpan1 : timeSpan2;
        public static TimeSpan Min(TimeSpan timeSpan1, TimeSpan timeSpan2) => timeSpan1 < timeSpan2 ? timeSpan1 : timeSpan2;

        /// <summary>
        /// The cast truncates toward zero, so 3 ticks times 1.5 gives 4 ticks, not 5.
        /// </summary>
        public static TimeSpan MultiplyBy(this TimeSpan timeSpan, double factor) => TimeSpan.FromTicks((long)(factor * timeSpan.Ticks));
        public static TimeSpan MultiplyBy(this TimeSpan timeSpan, int factor) => TimeSpan.FromTicks(factor * timeSpan.Ticks);
        public static TimeSpan MultiplyBy(this TimeSpan timeSpan, long factor) => TimeSpan.FromTicks(factor * timeSpan.Ticks);
    }
}
