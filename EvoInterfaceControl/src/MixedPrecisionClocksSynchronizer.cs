using System;

namespace EvoInterfaceControl
{
    internal class MixedPrecisionClocksSynchronizer
    {
        // This class resynchronizes the current time from the low-precision clock (using the high-precision clock
        // to interpolate between low-precision clock ticks)
        //
        // Some conditions can lead to a resynchronization between the two clocks, most specifically when the
        // low-precision time is ahead of the interpolated time by more than a threshold (more than X times
        // consecutively) like after a pause, a debug breakpoint, heavy computations, etc.
        //
        // If we don't do this, any difference between the two clocks will be stuck forever and grow larger as time goes by

        public MixedPrecisionClocksSynchronizer(TimeSpan timeThresholdOfLateArrival,
                                               int countThresholdOfLateArrival)
        {
            m_timeThresholdOfLateArrival = timeThresholdOfLateArrival.Ticks;
            m_countThresholdOfLateArrival = countThresholdOfLateArrival;
        }

        public MixedPrecisionClocksSynchronizer() :
            // by default, resync if more than 1 second late
            this(TimeSpan.FromSeconds(1), 30) { }

        public DateTime GetTime(TimeSpan highPrecisionTimeSpan, DateTime lowPrecisionTime)
        {
            long highPrecisionTimeTicks = highPrecisionTimeSpan.Ticks;
            long highPrecisionDeltaTicks = highPrecisionTimeTicks - m_lastHighPrecisionTimeTicks;
            m_lastHighPrecisionTimeTicks = highPrecisionTimeTicks;

            return GetTime(highPrecisionDeltaTicks, lowPrecisionTime);
        }

        private DateTime GetTime(long highPrecisionDeltaTicks, DateTime lowPrecisionTime)
        {
            if (m_shouldReset || m_keepReset)
            {
                if (!m_keepReset)
                {
                    m_shouldReset = false;
                }
                m_countOfLateLowPrecisionTime = 0;

                m_currentTimeTicks = lowPrecisionTime.Ticks;
            }
            else
            {
                highPrecisionDeltaTicks = (highPrecisionDeltaTicks * 102) / 100;
                m_currentTimeTicks += highPrecisionDeltaTicks;

                long lowPrecisionOverHighPrecision = lowPrecisionTime.Ticks - m_currentTimeTicks;

                if (lowPrecisionOverHighPrecision <= 0)
                {
                    m_currentTimeTicks += lowPrecisionOverHighPrecision;
                    m_countOfLateLowPrecisionTime = 0;
                }
                else if (lowPrecisionOverHighPrecision > m_timeThresholdOfLateArrival)
                {
                    m_countOfLateLowPrecisionTime++;
                    if (m_countOfLateLowPrecisionTime > m_countThresholdOfLateArrival)
                    {
                        m_shouldReset = true;
                    }
                }
                else
                {
                    m_countOfLateLowPrecisionTime = 0;
                }
            }

            return new DateTime(m_currentTimeTicks, lowPrecisionTime.Kind);
        }

        public void Reset()
        {
            m_keepReset = false;
            m_shouldReset = true;
        }

        public void PrepareForSystemTimeChange()
        {
            m_keepReset = true;
        }

        public void OnSystemTimeChanged()
        {
            Reset();
        }

        private bool m_shouldReset = true;
        private long m_currentTimeTicks;
        private long m_lastHighPrecisionTimeTicks;

        private readonly long m_timeThresholdOfLateArrival;
        private readonly int m_countThresholdOfLateArrival;
        private int m_countOfLateLowPrecisionTime;
        private bool m_keepReset;
    }
}
