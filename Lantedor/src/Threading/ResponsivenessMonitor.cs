/*
 * Watches how long a piece of work takes: while the activity check is on, a watched action that
 * runs longer than AcceptableDelay calls the expiration action once, from a timer thread, while
 * the action is still running.
 */
using System;
using System.Threading;

namespace Lantedor.Threading
{
    public sealed class ResponsivenessMonitor : IDisposable
    {
        private readonly Action m_expirationAction;
        private readonly Func<bool> m_isActive;
        private readonly Timer m_timer;

        public ResponsivenessMonitor(Action expirationAction, Func<bool> isActive)
        {
            m_expirationAction = expirationAction;
            m_isActive = isActive;
            m_timer = new Timer(state => UnhandledException.TryCatch(m_expirationAction));
            AcceptableDelay = Timeout.InfiniteTimeSpan;
        }

        public TimeSpan AcceptableDelay { get; set; }

        public void Watch(Action action)
        {
            var delay = AcceptableDelay;
            var watching = delay != Timeout.InfiniteTimeSpan && delay >= TimeSpan.Zero && m_isActive();
            if (watching)
            {
                m_timer.Change(delay, Timeout.InfiniteTimeSpan);
            }

            try
            {
                action();
            }
            finally
            {
                if (watching)
                {
                    m_timer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }
        }

        public void Dispose()
        {
            m_timer.Dispose();
        }
    }

    public class ExceptionEventArgs : EventArgs
    {
        public Exception Exception { get; private set; }

        public ExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }
    }
}
