/*
 * Measures elapsed intervals with the high-resolution performance counter, read through kernel32
 * when that library loads and through Stopwatch when it does not. Start records a start tick, and
 * Stop records a stop tick and adds the interval to a running total, period count, minimum and
 * maximum. Reset clears those statistics and starts again. The properties turn counter-tick
 * differences into TimeSpan values by dividing by the frequency and multiplying by 1e7, the number
 * of TimeSpan ticks in a second. The frequency is a static field shared by all instances, and
 * AddMarker appends labelled intervals measured from the previous marker.
 */
namespace QualaZo.Common.Utilities.Time
{
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Security;

    /// <summary>
    /// Thin wrapper around the Windows QueryPerformanceCounter API.
    /// </summary>
    public class PerformanceTimer
    {
        /// <summary>
        /// Return start to last recording timespan, else start to now timespan.
        /// </summary>
        public TimeSpan TimeSpan
        {
            get
            {
                // _stopTicks is 0 while running, so the span runs from start to now; after Stop it
                // stays fixed. For example, frequency 10,000,000 and a difference of 5,000,000
                // gives 0.5 s, which is 5,000,000 TimeSpan ticks.
                var stopTicks = _stopTicks > 0 ? _stopTicks : Ticks;
                return _frequency > 0 ? new TimeSpan((long)((double)(stopTicks - _startTicks) / _frequency * 1e7)) : new TimeSpan(0);
            }
        }

        public TimeSpan TotalTimeSpan
        {
            get { return _frequency > 0 ? new TimeSpan((long)((double)_totalTicks / _frequency * 1e7)) : new TimeSpan(0); }
        }

        public TimeSpan AverageTimeSpan
        {
            // Divides the total by frequency times period count. For example, a total of 6,000,000
            // ticks over 3 periods at frequency 2,000,000 gives a 1 s average.
            get { return _frequency > 0 && _numPeriods > 0 ? new TimeSpan((long)(_totalTicks / ((double)_frequency * _numPeriods) * 1e7)) : new TimeSpan(0); }
        }

        /// <summary>
        /// Duration in Milliseconds
        /// </summary>
        public string Milliseconds
        {
            get { return TimeSpan.TotalMilliseconds + " ms"; }
        }

        /// <summary>
        /// Total duration in Milliseconds
        /// </summary>
        public string TotalMilliseconds
        {
            get { return TotalTimeSpan.TotalMilliseconds + " ms"; }
        }

        /// <summary>
        /// Average duration in Milliseconds
        /// </summary>
        public string AverageMilliseconds
        {
            get { return AverageTimeSpan.TotalMilliseconds + " ms"; }
        }

        /// <summary>
        /// Minimum duration in Milliseconds
        /// </summary>
        public string MinMilliseconds
        {
            get { return _frequency > 0 ? new TimeSpan((long)((double)_minTicks / _frequency * 1e7)).TotalMilliseconds + " ms" : "Bad frequency"; }
        }

        /// <summary>
        /// Maximum duration in Milliseconds
        /// </summary>
        public string MaxMilliseconds
        {
            get { return _frequency > 0 ? new TimeSpan((long)((double)_maxTicks / _frequency * 1e7)).TotalMilliseconds + " ms" : "Bad frequency"; }
        }

        /// <summary>
        /// Number of measured periods
        /// </summary>
        public long NumPeriods
        {
            get { return _numPeriods; }
        }

        /// <summary>
        /// Markers
        /// </summary>
        public string Markers
        {
            get { return _markers; }
        }

        /// <summary>
        /// Current ticks
        /// </summary>
        private long Ticks
        {
            get
            {
                long ticks;
                QueryCounter(out ticks);
                // Each read must be at least the largest value this instance has seen before,
                // which starts at 0. A smaller reading throws, reporting the stored maximum and
                // the frequency.
                if (ticks < _ticksMax)
                {
                    long freq;
                    QueryFrequency(out freq);
                    throw new Exception(string.Format("QueryPerformanceCounter roll-over; _ticksMax = {0} Frequency = {1}", _ticksMax, freq));
                }
                _ticksMax = ticks;
                return ticks;
            }
        }
     

        /// <summary>
        /// Timer frequency
        /// </summary>
        private static long Frequency
        {
            get
            {
                long frequency;
                if (QueryFrequency(out frequency) == false)
                    throw new Exception("QueryPerformanceFrequency failed");
                // A frequency of exactly 1000 is rejected, so constructing a timer throws in that
                // case.
                if (frequency == 1000)
                    throw new Exception("QueryPerformanceFrequency emulated");
                return frequency;
            }
        }

        [DllImport("Kernel32.dll")]
        [SuppressUnmanagedCodeSecurity]
        private static extern bool QueryPerformanceCounter(out long pTicks);

        [DllImport("Kernel32.dll")]
        [SuppressUnmanagedCodeSecurity]
        private static extern bool QueryPerformanceFrequency(out long pFrequency);

        /// <summary>
        /// False where kernel32 is missing (Mono on Linux): Stopwatch, which reads the same
        /// counter on Windows, then gives the ticks and the frequency.
        /// </summary>
        private static readonly bool s_hasKernel32 = HasKernel32();

        /// <summary>
        /// One call to QueryPerformanceFrequency checks whether the import resolves. A missing
        /// library or entry point selects the Stopwatch path, and any other exception propagates
        /// out of the static initializer.
        /// </summary>
        private static bool HasKernel32()
        {
            try
            {
                long frequency;
                QueryPerformanceFrequency(out frequency);
                return true;
            }
            catch (Exception exception) when (exception is DllNotFoundException || exception is EntryPointNotFoundException)
            {
                return false;
            }
        }

        private static bool QueryCounter(out long pTicks)
        {
            if (s_hasKernel32)
                return QueryPerformanceCounter(out pTicks);
            pTicks = Stopwatch.GetTimestamp();
            return true;
        }

        private static bool QueryFrequency(out long pFrequency)
        {
            if (s_hasKernel32)
                return QueryPerformanceFrequency(out pFrequency);
            pFrequency = Stopwatch.Frequency;
            return true;
        }

        /// <summary>
        /// Initialize the timer but do no start measuring the time.
        /// </summary>
        public PerformanceTimer()
        {
            // Because _frequency is static, only the first instance queries it and later instances
            // reuse that value.
            if (_frequency == 0)
                _frequency = Frequency;
            Reset();
        }

        public void Start()
        {
            // _peekTicks is reset as well, so the first marker measures from Start.
            _startTicks = _peekTicks = Ticks;
            // Zero marks the timer as running for TimeSpan and AddMarker.
            _stopTicks = 0;
            _markers = String.Empty;
        }

        public long Stop()
        {
            _stopTicks = Ticks;

            // Stop does not restart the timer, so another Stop without a Start adds the interval
            // from that same start again.
            var totalDifference = _stopTicks - _startTicks;
            _totalTicks += totalDifference;
            _numPeriods++;

            if (totalDifference < _minTicks)
                _minTicks = totalDifference;

            if (totalDifference > _maxTicks)
                _maxTicks = totalDifference;

            return totalDifference;
        }

        /// <summary>
        /// Clear average, total time and periods.
        /// </summary>
        public void Reset()
        {
            _totalTicks = 0;
            _numPeriods = 0;
            // These extreme values let the first Stop replace both the minimum and the maximum.
            _minTicks = long.MaxValue;
            _maxTicks = long.MinValue;
            // Because Reset ends with Start, the constructor also records a start tick.
            Start();
        }

        public void AddMarker(string pMarker)
        {
            var stopTicks = _stopTicks > 0 ? _stopTicks : Ticks;
            if (_frequency > 0)
            {
                var intervalFromPeek = new TimeSpan((long)((double)(stopTicks - _peekTicks) / _frequency * 1e7));
                _peekTicks = stopTicks;
                // A newline separates each entry after the first, giving lines such as "load 12.5
                // ms". While the timer is running each marker reads the counter now; after Stop,
                // every marker uses the stop tick.
                _markers += (_markers == String.Empty ? String.Empty : "\n") + pMarker + " " + intervalFromPeek.TotalMilliseconds + " ms";
            }
        }

        public override string ToString()
        {
            // The average is appended only once at least two periods are recorded.
            return _numPeriods < 2 ? Milliseconds : Milliseconds + " (" + AverageMilliseconds + ")";
        }

        public float TimeSpanInMs()
        {
            // Calls Stop, so each call also records a period in the statistics, then converts the
            // result as ticks divided by frequency times 1000.
            return (Stop() / (float)_frequency * 1000);
        }

        public static float TimeSpanInMs(long pTicks)
        {
            // This static overload may run before any instance exists, so it fetches the frequency
            // itself.
            if (_frequency <= 0)
                _frequency = Frequency;
            return (pTicks / (float)_frequency) * 1000;
        }

        private string _markers;
        private long _ticksMax;
        private static long _frequency;
        private long _startTicks;
        private long _peekTicks;
        private long _stopTicks;
        private long _totalTicks;
        private long _numPeriods;
        private long _minTicks = long.MaxValue;
        private long _maxTicks = long.MinValue;
    }
}
