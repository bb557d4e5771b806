/*
 * One-shot timers whose callbacks run on a CCR dispatcher queue. Each EnqueueTimer schedules a tick
 * after its delay; when it elapses the callback is queued with the time it fired. Ticks still
 * pending are independent of later ones. After Dispose no further tick is delivered.
 */
using System;
using System.Threading;
using Microsoft.Ccr.Core;

namespace Lantedor.Concurrency.Tools
{
    public delegate void TimerTick(DateTime dateTime);

    public interface ICcrTimer : IDisposable
    {
        void EnqueueTimer(int milliseconds, TimerTick callback);

        void EnqueueTimer(TimeSpan delay, TimerTick callback);
    }

    public static class CcrTimer
    {
        public enum CcrTimerType
        {
            HighPrecisionCcrTimer,
            OneShot,
            Interleave,
            Pooling,
            UniqueThread,
            Wait
        }

        public static ICcrTimer CreateTimer(DispatcherQueue queue, Dispatcher dispatcher)
        {
            return CreateTimer(queue, dispatcher, CcrTimerType.OneShot);
        }

        public static ICcrTimer CreateTimer(DispatcherQueue queue, Dispatcher dispatcher, CcrTimerType timerType)
        {
            return new QueuedTimer(queue);
        }

        private sealed class QueuedTimer : ICcrTimer
        {
            private readonly object m_lock = new object();
            private readonly DispatcherQueue m_queue;
            private readonly System.Collections.Generic.HashSet<Timer> m_pending = new System.Collections.Generic.HashSet<Timer>();
            private bool m_disposed;

            public QueuedTimer(DispatcherQueue queue)
            {
                m_queue = queue;
            }

            public void EnqueueTimer(int milliseconds, TimerTick callback)
            {
                EnqueueTimer(TimeSpan.FromMilliseconds(Math.Max(0, milliseconds)), callback);
            }

            /// <summary>Each call schedules its own tick; earlier ones still pending are kept.</summary>
            public void EnqueueTimer(TimeSpan delay, TimerTick callback)
            {
                lock (m_lock)
                {
                    if (m_disposed)
                    {
                        return;
                    }
                    Timer timer = null;
                    timer = new Timer(_ => OnElapsed(timer, callback));
                    m_pending.Add(timer);
                    timer.Change(delay < TimeSpan.Zero ? TimeSpan.Zero : delay, Timeout.InfiniteTimeSpan);
                }
            }

            private void OnElapsed(Timer timer, TimerTick callback)
            {
                lock (m_lock)
                {
                    if (timer == null || !m_pending.Remove(timer) || m_disposed)
                    {
                        return;
                    }
                }
                timer.Dispose();
                DateTime now = DateTime.Now;
                m_queue.Enqueue(() => callback(now));
            }

            public void Dispose()
            {
                lock (m_lock)
                {
                    m_disposed = true;
                    foreach (Timer timer in m_pending)
                    {
                        timer.Dispose();
                    }
                    m_pending.Clear();
                }
            }
        }
    }

    /// <summary>
    /// Process-wide one-shot timers keyed by an id: EnqueueTimer(id, ms, callback) runs the callback
    /// on a pool thread after ms milliseconds; arming an id again replaces its pending tick.
    /// </summary>
    public sealed class MultimediaTimerService
    {
        public static readonly MultimediaTimerService Instance = new MultimediaTimerService();

        private readonly System.Collections.Generic.Dictionary<int, Timer> m_timers = new System.Collections.Generic.Dictionary<int, Timer>();

        private MultimediaTimerService()
        {
        }

        public void EnqueueTimer(int timerId, int milliseconds, TimerTick callback)
        {
            lock (m_timers)
            {
                Timer timer;
                if (m_timers.TryGetValue(timerId, out timer))
                {
                    timer.Dispose();
                }
                m_timers[timerId] = new Timer(_ => callback(DateTime.Now), null, Math.Max(0, milliseconds), Timeout.Infinite);
            }
        }
    }
}
