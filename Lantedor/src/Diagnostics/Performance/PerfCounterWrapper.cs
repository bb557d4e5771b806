using System;
using System.Diagnostics;
using System.Text;
using Lantedor.Diagnostics.Logging;

namespace Lantedor.Diagnostics.Performance
{
    /// <summary>
    /// Average base counter
    /// </summary>
    class AverageBasePerformanceCounter : PerformanceCounterWrapper
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="performanceCounterDefinition"></param>
        /// <param name="instanceName"></param>
        /// <param name="topLevel"></param>
        public AverageBasePerformanceCounter(PerformanceCounterDefinition performanceCounterDefinition, string instanceName, bool topLevel)
            : base(performanceCounterDefinition, instanceName, topLevel)
        {
        }
    }

    /// <summary>
    /// Average performance counter base on counts
    /// </summary>
    public class AverageCount64PerformanceCounter : PerformanceCounterWrapper
    {
        private readonly AverageBasePerformanceCounter m_averageBase;

        /// <summary>
        /// Computed value from value/denominator
        /// </summary>
        public double Value => Convert.ToDouble(RawValue)/Convert.ToDouble(m_averageBase.RawValue);

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="performanceCounterDefinition"></param>
        /// <param name="instanceName"></param>
        /// <param name="topLevel"></param>
        public AverageCount64PerformanceCounter(PerformanceCounterDefinition performanceCounterDefinition, string instanceName, bool topLevel)
            : base(performanceCounterDefinition, instanceName, topLevel)
        {
            m_averageBase = new AverageBasePerformanceCounter(performanceCounterDefinition, instanceName, false);
        }

        /// <summary>
        /// Increment the counter of values
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public override long IncrementBy(long value)
        {
            long res = base.IncrementBy(value);
            m_averageBase.Increment();
            return res;
        }

        /// <summary>
        /// Reset the current performance counter value
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            m_averageBase.RawValue = 0;
        }

        /// <summary>
        /// Open this performance counter and optionally reset it to value 0
        /// </summary>
        /// <param name="reset">If true, reset the counter to value 0; if not, keep the previously calculated value if any</param>
        public override void OpenCounter(bool reset)
        {
            m_averageBase.OpenCounter(reset);
            base.OpenCounter(reset);
        }

        /// <summary>
        /// Create the instance of the perf counter and reset it to 0
        /// </summary>
        public override void OpenCounter()
        {
            m_averageBase.OpenCounter();
            base.OpenCounter();
        }
    }

    /// <summary>
    /// Average Timer Session performance counter based on ticks
    /// </summary>
    public class AverageTimer32PerformanceCounter : PerformanceCounterWrapper
    {
        /// <summary>
        /// Timer session object. Must be used inside a using statement.
        /// </summary>
        public struct TimerSession : IDisposable
        {
            private Stopwatch m_timer;
            private AverageTimer32PerformanceCounter m_owner;

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="owner"></param>
            internal TimerSession(AverageTimer32PerformanceCounter owner)
            {
                m_owner = owner;
                m_timer = Stopwatch.StartNew();
            }

            /// <summary>
            /// Dispose function. This is where the measurement session is ended
            /// </summary>
            public void Dispose()
            {
                if (m_owner != null && m_timer != null)
                {
                    // Stop timer and increment counter
                    m_owner.Increment(m_timer);
                }
            }
        }
        private readonly AverageBasePerformanceCounter m_averageBase;

        private readonly Stopwatch m_stopwatch;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="performanceCounterDefinition"></param>
        /// <param name="instanceName"></param>
        /// <param name="topLevel"></param>
        public AverageTimer32PerformanceCounter(PerformanceCounterDefinition performanceCounterDefinition, string instanceName, bool topLevel)
            : base(performanceCounterDefinition, instanceName, topLevel)
        {
            m_averageBase = new AverageBasePerformanceCounter(performanceCounterDefinition, instanceName, false);
            m_stopwatch = new Stopwatch();
        }

        /// <summary>
        /// Start a timer session. When the TimerSession object is removed,
        /// the measurement is ended.
        /// </summary>
        /// <returns>Returns a TimerSession object that can be used inside a using
        /// statement to start a measurement session</returns>
        public TimerSession MeasureSession()
        {
            return new TimerSession(this);
        }

        /// <summary>
        /// Increment the current perf counter base with externalStopWatch elapsed time
        /// and mark the final end of the measurement.
        /// This function should NOT be used with MeasureSession, as the TimerSession object will call this
        /// function automatically
        /// </summary>
        /// <param name="externalStopWatch"></param>
        /// <returns></returns>
        public long Increment(Stopwatch externalStopWatch)
        {
            // End the measurement
            externalStopWatch.Stop();
            long res = base.IncrementBy(externalStopWatch.ElapsedTicks);
            m_averageBase.Increment();
            return res;
        }

        /// <summary>
        /// Increment the current perf counter base with internal stopwatch elapsed time
        /// and mark the final end of the measurement.
        /// </summary>
        /// <returns></returns>
        public override long Increment()
        {
            // End the measurement
            m_stopwatch.Stop();
            long res = base.IncrementBy(m_stopwatch.ElapsedTicks);
            m_averageBase.Increment();
            return res;
        }

        /// <summary>
        /// Increment the current perf counter base with an external TimeSpan elapsed time
        /// and mark the final end of the measurement.
        /// This function should be used when needing to use an external measurement of elasped
        /// time (such as a class that can report the duration of an actual process)
        /// </summary>
        /// <param name="elapsedTime"></param>
        /// <returns></returns>
        public long Increment(TimeSpan elapsedTime)
        {
            // End the measurement
            m_stopwatch.Stop();
            long res = base.IncrementBy(elapsedTime.Ticks);
            m_averageBase.Increment();
            return res;
        }

        /// <summary>
        /// Increment the counter with the internal stopwatch elapsed time and the base counter by the given value.
        /// This function does not end the measurement and the internal stopwatch
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public override long IncrementBy(long value)
        {
            long res = base.IncrementBy(m_stopwatch.ElapsedTicks);
            m_averageBase.IncrementBy(value);
            return res;
        }

        /// <summary>
        /// Reset this performance counter
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            m_averageBase.RawValue = 0;
        }

        /// <summary>
        /// Reset and start the internal stopwatch
        /// </summary>
        public void ResetAndStartStopwatch()
        {
            m_stopwatch.Reset();
            m_stopwatch.Start();
        }

        /// <summary>
        /// Open this performance counter and optionally reset it to value 0
        /// </summary>
        /// <param name="reset">If true, reset the counter to value 0; if not, keep the previously calculated value if any</param>
        public override void OpenCounter(bool reset)
        {
            m_averageBase.OpenCounter(reset);
            base.OpenCounter(reset);
        }

        /// <summary>
        /// Create the instance of the perf counter and reset it to 0
        /// </summary>
        public override void OpenCounter()
        {
            m_averageBase.OpenCounter();
            base.OpenCounter();
        }
    }

    /// <summary>
    /// Performance counter that calculates the average execution time based on the
    /// total execution time / total calls.
    /// </summary>
    public class TChronometerWithDistribution : TPerfMeter
    {
        private long m_nElapsed;
        private long m_nEventCount;

        private long m_nElapsedTotal;
        private long m_nEventTotalCount;

        private object m_oSync = new object();

        private long m_nElapsedMin = long.MaxValue;
        private long m_nElapsedMax = long.MinValue;

        private long m_nElapsedOverallMin = long.MaxValue;
        private long m_nElapsedOverallMax = long.MinValue;

        private readonly long m_nIntervalsLength;
        private readonly long m_nMaxMeasurementValue;
        private readonly long[] m_aDistributionGraph;

        /// <summary>
        /// Gets the mean overall execution time (in microseconds).
        /// </summary>
        public long MeanChronoUSecs
        {
            get { lock (m_oSync) { return (m_nEventTotalCount > 0) ? m_nElapsedTotal / m_nEventTotalCount : 0; } }
        }

        internal TChronometerWithDistribution(string strName, string strDescription, long nIntervalsLength, long nMaxMeasurementValue)
            : base(strName, strDescription)
        {
            m_nIntervalsLength = nIntervalsLength;
            m_nMaxMeasurementValue = nMaxMeasurementValue;
            int nIntervalsCount = (int)(nMaxMeasurementValue / nIntervalsLength + 1);
            m_aDistributionGraph = new long[nIntervalsCount];
        }

        /// <summary>
        /// Start a performance measurement.
        /// </summary>
        /// <returns>A handle on the corresponding measurement (start time)</returns>
        public long Start()
        {
            return DateTime.Now.Ticks;
        }

        /// <summary>
        /// Stop the measurement corresponding the given handle.
        /// </summary>
        /// <param name="nChronoHandle">Same handle returned by <see cref="Start"/> method.</param>
        public void Stop(long nChronoHandle)
        {
            long nElapsedTicks = Math.Max(0, DateTime.Now.Ticks - nChronoHandle);
            long nElapsedUsecs = nElapsedTicks / 10;

            lock (m_oSync)
            {
                if (nElapsedUsecs < m_nElapsedMin) { m_nElapsedMin = nElapsedUsecs; }
                if (nElapsedUsecs < m_nElapsedOverallMin) { m_nElapsedOverallMin = nElapsedUsecs; }
                if (nElapsedUsecs > m_nElapsedMax) { m_nElapsedMax = nElapsedUsecs; }
                if (nElapsedUsecs > m_nElapsedOverallMax) { m_nElapsedOverallMax = nElapsedUsecs; }

                m_nElapsed += nElapsedUsecs;
                ++m_nEventCount;

                m_nElapsedTotal += nElapsedUsecs;
                ++m_nEventTotalCount;

                int nSlot;
                if (nElapsedUsecs >= m_nMaxMeasurementValue)
                {
                    nSlot = m_aDistributionGraph.Length - 1;
                }
                else
                {
                    nSlot = (int)(nElapsedUsecs / m_nIntervalsLength);
                }

                ++m_aDistributionGraph[nSlot];
            }
        }

        internal override void Log()
        {
            long nElapsed, nElapsedMin, nElapsedMax, nCounter, nTotalElapsed, nMaxElapsedOverall, nMinElapsedOverall, nTotalCounter;
            StringBuilder distributionBuilder = new StringBuilder();

            distributionBuilder.Append("Overall chrono distribution:");

            lock (m_oSync)
            {
                nElapsed = m_nElapsed;
                nCounter = m_nEventCount;
                nTotalElapsed = m_nElapsedTotal;
                nTotalCounter = m_nEventTotalCount;

                nElapsedMin = m_nElapsedMin;
                nElapsedMax = m_nElapsedMax;
                nMinElapsedOverall = m_nElapsedOverallMin;
                nMaxElapsedOverall = m_nElapsedOverallMax;

                m_nElapsed = 0;
                m_nElapsedMin = long.MaxValue;
                m_nElapsedMax = long.MinValue;
                m_nEventCount = 0;

                for (int i = 0; i < m_aDistributionGraph.Length - 1; ++i)
                {
                    distributionBuilder.AppendFormat("\r\n{0} usecs - > {1} usecs: {2}", i * m_nIntervalsLength, (i + 1) * m_nIntervalsLength, m_aDistributionGraph[i]);
                }

                distributionBuilder.AppendFormat("\r\n{0} usecs and over: {1}", (m_aDistributionGraph.Length - 1) * m_nIntervalsLength, m_aDistributionGraph[m_aDistributionGraph.Length - 1]);
            }

            string strReportingSinceLast = string.Format("{0} usecs spent executing {1} times, mean {2} usecs/execution, min {3} usecs, max {4} usecs", nElapsed, nCounter, nCounter > 0 ? nElapsed / nCounter : 0, nElapsedMin, nElapsedMax);
            string strReportingOverall = string.Format("{0} usecs spent executing {1} times, mean {2} usecs/execution, min {3} usecs, max {4} usecs", nTotalElapsed, nTotalCounter, nTotalCounter > 0 ? nTotalElapsed / nTotalCounter : 0, nMinElapsedOverall, nMaxElapsedOverall);

            Logger.Info?.Trace("{0}\r\nRecent: {1}\r\nOverall: {2}\r\n{3}\r\n", m_strName, strReportingSinceLast, strReportingOverall, distributionBuilder.ToString());
        }
    }

    /// <summary>
    /// Performance counter that measure an instance consumption level.
    /// </summary>
    public class TLevelmeter : TPerfMeter
    {
        private object m_oSync = new object();

        private double m_dblMeanLevel;
        private int m_nCurrentLevel;
        private DateTime m_datetimeStart;
        private DateTime m_datetimeLastLevelSet;
        private int m_nTopLevel = int.MinValue;

        private bool m_fCalculateMeanValue;

        /// <summary>
        /// Gets the mean of all levels set so far.
        /// </summary>
        public double MeanLevel
        {
            get
            {
                lock (m_oSync)
                {
                    if (m_fCalculateMeanValue)
                    {
                        Calculate(m_nCurrentLevel);
                        return m_dblMeanLevel;
                    }
                }
                return 0;
            }
        }

        /// <summary>
        /// Gets the top value recored (peak).
        /// </summary>
        public long TopLevel
        {
            get
            {
                lock (m_oSync) { return m_nTopLevel; }
            }
        }

        internal TLevelmeter(string strName, string strDescription, bool fCalculateMeanValue)
            : base(strName, strDescription)
        {
            m_fCalculateMeanValue = fCalculateMeanValue;
            m_datetimeStart = DateTime.UtcNow;
            m_datetimeLastLevelSet = m_datetimeStart;
        }

        /// <summary>
        /// Set the current instance consumption level.
        /// </summary>
        /// <param name="nLevel">Consumption level.</param>
        public void SetLevel(int nLevel)
        {
            lock (m_oSync)
            {
                if (m_fCalculateMeanValue)
                {
                    Calculate(nLevel);
                }

                if (nLevel > m_nTopLevel)
                {
                    m_nTopLevel = nLevel;
                }
            }
        }

        internal override void Log()
        {
            string strLog = string.Format("{0}\r\n", m_strName);

            lock (m_oSync)
            {
                if (m_fCalculateMeanValue)
                {
                    Calculate(m_nCurrentLevel);
                    strLog += string.Format("Mean: {0}\r\n", m_dblMeanLevel);
                }
                strLog += string.Format("Top: {0}\r\n", m_nTopLevel);
            }

            Logger.Info?.Trace(strLog);
        }

        private void Calculate(int nLevel)
        {
            DateTime datetimeNow = DateTime.UtcNow;
            double dblCurrentSpan = (datetimeNow - m_datetimeLastLevelSet).TotalSeconds * m_nCurrentLevel;
            double dblPreviousSpans = (m_datetimeLastLevelSet - m_datetimeStart).TotalSeconds * m_dblMeanLevel;
            double dblTotalSeconds = (datetimeNow - m_datetimeStart).TotalSeconds;
            if (dblTotalSeconds > 0)
            {
                m_dblMeanLevel = (dblCurrentSpan + dblPreviousSpans) / dblTotalSeconds;
            }

            // Prepare next calculation
            m_nCurrentLevel = nLevel;
            m_datetimeLastLevelSet = datetimeNow;
        }
    }

    /// <summary>
    /// Number of ongoing operations performance counter
    /// </summary>
    public class NumberOfPerformanceCounter : PerformanceCounterWrapper
    {
        /// <summary>
        /// Operation session object. It is to be used inside a <see cref="using"/> statement.
        /// </summary>
        public struct OperationSession : IDisposable
        {
            private NumberOfPerformanceCounter m_owner;

            internal OperationSession(NumberOfPerformanceCounter owner)
            {
                m_owner = owner;
                owner.Increment();
            }

            /// <summary>
            /// Performance counter is decremented.
            /// </summary>
            public void Dispose()
            {
                if (m_owner != null)
                {
                    // Decrement counter
                    m_owner.Decrement();
                }
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="performanceCounter"></param>
        /// <param name="instanceName"></param>
        /// <param name="topLevel"></param>
        public NumberOfPerformanceCounter(PerformanceCounterDefinition performanceCounter, string instanceName, bool topLevel)
            : base(performanceCounter, instanceName, topLevel)
        {
        }

        /// <summary>
        /// Step to use with <see cref="using"/> statement.
        /// </summary>
        /// <returns></returns>
        public OperationSession CreateOperation()
        {
            return new OperationSession(this);
        }
    }

    /// <summary>
    /// Performance counter that calculates the average execution time based on the
    /// total execution time / total calls.
    /// </summary>
    public class TChronometer : TPerfMeter
    {
        private long m_nElapsed;
        private long m_nEventCount;

        private long m_nElapsedTotal;
        private long m_nEventTotalCount;

        private object m_oSync = new object();

        private long m_nElapsedMin = long.MaxValue;
        private long m_nElapsedMax = long.MinValue;

        private long m_nElapsedOverallMin = long.MaxValue;
        private long m_nElapsedOverallMax = long.MinValue;

        /// <summary>
        /// Gets the mean overall execution time (in microseconds).
        /// </summary>
        public long MeanChronoUSecs
        {
            get { lock (m_oSync) { return (m_nEventTotalCount > 0) ? m_nElapsedTotal / m_nEventTotalCount : 0; } }
        }

        internal TChronometer(string strName, string strDescription)
            : base(strName, strDescription)
        {
        }

        /// <summary>
        /// Start a performance measurement.
        /// </summary>
        /// <returns>A handle on the corresponding measurement (start time).</returns>
        public long Start()
        {
            return DateTime.Now.Ticks;
        }

        /// <summary>
        /// Stop the measurement corresponding the given handle.
        /// </summary>
        /// <param name="nChronoHandle">Same handle returned by <see cref="Start"/> method.</param>
        public void Stop(long nChronoHandle)
        {
            long nElapsedTicks = DateTime.Now.Ticks - nChronoHandle;
            long nElapsedUsecs = nElapsedTicks / 10;

            lock (m_oSync)
            {
                if (nElapsedUsecs < m_nElapsedMin) { m_nElapsedMin = nElapsedUsecs; }
                if (nElapsedUsecs < m_nElapsedOverallMin) { m_nElapsedOverallMin = nElapsedUsecs; }
                if (nElapsedUsecs > m_nElapsedMax) { m_nElapsedMax = nElapsedUsecs; }
                if (nElapsedUsecs > m_nElapsedOverallMax) { m_nElapsedOverallMax = nElapsedUsecs; }

                m_nElapsed += nElapsedUsecs;
                ++m_nEventCount;

                m_nElapsedTotal += nElapsedUsecs;
                ++m_nEventTotalCount;
            }
        }

        internal override void Log()
        {
            long nElapsed, nElapsedMin, nElapsedMax, nCounter, nTotalElapsed, nMaxElapsedOverall, nMinElapsedOverall, nTotalCounter;

            lock (m_oSync)
            {
                nElapsed = m_nElapsed;
                nCounter = m_nEventCount;
                nTotalElapsed = m_nElapsedTotal;
                nTotalCounter = m_nEventTotalCount;

                nElapsedMin = m_nElapsedMin;
                nElapsedMax = m_nElapsedMax;
                nMinElapsedOverall = m_nElapsedOverallMin;
                nMaxElapsedOverall = m_nElapsedOverallMax;

                m_nElapsed = 0;
                m_nElapsedMin = long.MaxValue;
                m_nElapsedMax = long.MinValue;
                m_nEventCount = 0;
            }

            string strReportingSinceLast = string.Format("{0} usecs spent executing {1} times, mean {2} usecs/execution, min {3} usecs, max {4} usecs", nElapsed, nCounter, nCounter > 0 ? nElapsed / nCounter : 0, nElapsedMin, nElapsedMax);
            string strReportingOverall = string.Format("{0} usecs spent executing {1} times, mean {2} usecs/execution, min {3} usecs, max {4} usecs", nTotalElapsed, nTotalCounter, nTotalCounter > 0 ? nTotalElapsed / nTotalCounter : 0, nMinElapsedOverall, nMaxElapsedOverall);

            Logger.Info?.Trace("{0}\r\nRecent: {1}\r\nOverall: {2}\r\n", m_strName, strReportingSinceLast, strReportingOverall);
        }
    }

    /// <summary>
    /// Rate of count performance counter (Per second)
    /// </summary>
    public class RateOfCountsPerSecondPerformanceCounter : PerformanceCounterWrapper
    {
        private readonly NumberOfPerformanceCounter m_numberOfCounterBase;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="performanceCounterDefinition"></param>
        /// <param name="instanceName"></param>
        /// <param name="topLevel"></param>
        public RateOfCountsPerSecondPerformanceCounter(PerformanceCounterDefinition performanceCounterDefinition, string instanceName, bool topLevel)
            : base(performanceCounterDefinition, instanceName, topLevel)
        {
            m_numberOfCounterBase = new NumberOfPerformanceCounter(performanceCounterDefinition, instanceName, false);
        }

        /// <summary>
        /// Increment the performance counter by 1. (The base number of performance counter is incremeted too)
        /// </summary>
        /// <returns></returns>
        public override long Increment()
        {
            m_numberOfCounterBase.Increment();
            return base.Increment();
        }

        /// <summary>
        /// Increment the performance counter by a custom amount. (The base number of performance counter is incremeted too)
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public override long IncrementBy(long value)
        {
            m_numberOfCounterBase.IncrementBy(value);
            return base.IncrementBy(value);
        }

        /// <summary>
        /// Open this performance counter and optionally reset it to value 0
        /// </summary>
        /// <param name="reset">If true, reset the counter to value 0; if not, keep the previously calculated value if any</param>
        public override void OpenCounter(bool reset)
        {
            m_numberOfCounterBase.OpenCounter(reset);
            base.OpenCounter(reset);
        }

        /// <summary>
        /// Create the instance of the perf counter and reset it to 0
        /// </summary>
        public override void OpenCounter()
        {
            m_numberOfCounterBase.OpenCounter();
            base.OpenCounter();
        }
    }

    /// <summary>
    /// Performance counter that counts events and their rate per second.
    /// </summary>
    public class TEventCounter : TPerfMeter
    {
        private long m_nTotalHitCount;
        private long m_nRecentHitCount;
        private DateTime m_datetimeStart;
        private DateTime m_datetimeLastLog;

        private object m_oSync = new object();

        /// <summary>
        /// Gets the total hit count since the perf object has been instantiated.
        /// </summary>
        public long TotalHitCount
        {
            get { lock (m_oSync) { return m_nTotalHitCount; } }
        }

        internal TEventCounter(string strName, string strDescription)
            : base(strName, strDescription)
        {
            m_datetimeStart = DateTime.UtcNow;
            m_datetimeLastLog = m_datetimeStart;
        }

        /// <summary>
        /// Regiter an occurence of the event being mesured.
        /// </summary>
        public void Hit()
        {
            lock (m_oSync)
            {
                ++m_nTotalHitCount;
                ++m_nRecentHitCount;
            }
        }

        internal override void Log()
        {
            TimeSpan span;
            TimeSpan totalSpan;
            long nTotalCount, nRecentCount;
            string strReportingSinceLast, strReportingOverall;

            DateTime datetimeCurrentLog;

            lock (m_oSync)
            {
                datetimeCurrentLog = DateTime.UtcNow;
                span = datetimeCurrentLog - m_datetimeLastLog;
                totalSpan = datetimeCurrentLog - m_datetimeStart;
                nTotalCount = m_nTotalHitCount;
                nRecentCount = m_nRecentHitCount;
                m_nRecentHitCount = 0;

                m_datetimeLastLog = datetimeCurrentLog;
            }

            strReportingSinceLast = string.Format("{0} events in {1} secs, mean {2} events/secs", nRecentCount, span.TotalSeconds, nRecentCount / span.TotalSeconds);
            strReportingOverall = string.Format("{0} events in {1} secs, mean {2} events/secs", nTotalCount, totalSpan.TotalSeconds, nTotalCount / totalSpan.TotalSeconds);

            Logger.Info?.Trace("{0}\r\nRecent: {1}\r\nOverall: {2}\r\n", m_strName, strReportingSinceLast, strReportingOverall);
        }
    }
}
