using System;
using System.Diagnostics;
using System.Threading;

namespace Lantedor.LicensePlateManagement.PlateReader.Imagers
{
    /// <summary>
    /// Periodic timer for the simulated cameras: it starts ticking as soon as it is created and
    /// raises OnTimerTick every period (in milliseconds) on its own thread, keeping the average
    /// period against a stopwatch rather than accumulating sleep errors. Stop ends it.
    /// </summary>
    internal sealed class AccurateTimer
    {
        private readonly long m_periodTicks;
        private readonly Thread m_thread;
        private volatile bool m_isStopped;

        public event EventHandler OnTimerTick;

        public AccurateTimer(int periodMilliseconds)
        {
            m_periodTicks = Math.Max(1, periodMilliseconds) * Stopwatch.Frequency / 1000;
            m_thread = new Thread(Run) { IsBackground = true, Name = "AccurateTimer" };
            m_thread.Start();
        }

        public void Stop()
        {
            m_isStopped = true;
            if (Thread.CurrentThread != m_thread)
            {
                m_thread.Join(1000);
            }
        }

        private void Run()
        {
            var stopwatch = Stopwatch.StartNew();
            var nextTick = m_periodTicks;
            while (!m_isStopped)
            {
                var remaining = nextTick - stopwatch.ElapsedTicks;
                if (remaining > 0)
                {
                    Thread.Sleep((int)Math.Max(1, remaining * 1000 / Stopwatch.Frequency));
                    continue;
                }

                nextTick += m_periodTicks;
                if (stopwatch.ElapsedTicks > nextTick)
                {
                    // Ticks that came too late are skipped, not raised in a burst.
                    nextTick = stopwatch.ElapsedTicks + m_periodTicks;
                }

                if (!m_isStopped)
                {
                    OnTimerTick?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}
