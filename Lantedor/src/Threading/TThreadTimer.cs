/*
 * Runs a callback on its own background thread, first after a due time and then at a repeating
 * period. Change stores both delays and sets an event that wakes the thread, which waits the due
 * time once and then the period. A wait that times out invokes the callback with the stored state.
 * Dispose sets a stop event, and the thread closes both events when it leaves its loop.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Lantedor.Threading
{
    /// <summary>
    /// Summary description for ThreadTimer.
    /// </summary>
    public sealed class TThreadTimer : IDisposable
    {
        VoidDelegate<object> m_objCallback;
        Object m_objState;
        ThreadPriority m_eThreadPriority;
        AutoResetEvent m_eventStopEvent;
        AutoResetEvent m_eventChangeEvent;
        string m_szThreadName;
        Thread m_oThread;
        /// <summary>
        /// -1 means no pending due time; the thread resets it to -1 each time it takes the value.
        /// </summary>
        int m_iDueTime = -1;
        int m_iPeriod = -1;
        bool m_fDisposed;

        /// <summary>
        /// The thread starts at once; with both delays at -1 it waits with no timeout until Change
        /// or Dispose sets an event.
        /// </summary>
        public TThreadTimer(string szThreadName, VoidDelegate<object> objCallback, object state, ThreadPriority ePriority)
        {
            m_szThreadName = szThreadName;
            m_objCallback = objCallback;
            m_objState = state;
            m_eThreadPriority = ePriority;

            m_eventChangeEvent = new AutoResetEvent(false);
            m_eventStopEvent = new AutoResetEvent(false);

            m_oThread = new Thread(Thread_Loop);
            m_oThread.IsBackground = true;
            m_oThread.Priority = m_eThreadPriority;
            m_oThread.Start();
        }

        #region Dispose

        public void Dispose()
        {
            if (m_fDisposed == false)
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        ~TThreadTimer()
        {
            Dispose(false);
        }

        /// <summary>
        /// Only sets the flag and signals the thread; the loop leaves after its wait returns and
        /// closes the events itself.
        /// </summary>
        private void Dispose(bool fDisposing)
        {
            m_fDisposed = true;
            try
            {
                if (m_eventStopEvent != null)
                {
                    m_eventStopEvent.Set();
                }
            }
            catch (Exception) { }
        }
        #endregion

        /// <summary>
        /// Changes the start time and the interval between method invocations for a timer.
        /// <param name="dueTime"> The amount of time, in milliseconds, to delay before invoking the callback method specified when the <see cref="TThreadTimer"/> was constructed. </param> 
        /// <param name="period"> The time interval, in milliseconds, between invocations of the callback method specified when the <see cref="TThreadTimer"/> was constructed. </param>
        /// </summary>
        public void Change(int dueTime, int period)
        {
            try
            {
                // Both fields are written before the event is set, so the woken thread reads the
                // new values.
                m_iDueTime = dueTime;
                m_iPeriod = period;

                m_eventChangeEvent.Set();
            }
            catch { }
        }

        private void Thread_Loop()
        {
            Thread.CurrentThread.Name = m_szThreadName;

            while (m_fDisposed == false)
            {
                // Any exception, including one thrown by the callback, is discarded and the loop
                // keeps running.
                try
                {
                    int iResult;

                    WaitHandle[] oWaitHandle = new WaitHandle[2];
                    oWaitHandle[0] = m_eventStopEvent;
                    oWaitHandle[1] = m_eventChangeEvent;

                    // Exchange takes the due time only once, so later rounds wait the period. For
                    // example, Change(500, 1000) wakes the loop, which waits 500 ms and fires,
                    // then fires every 1000 ms.
                    int iDue = Interlocked.Exchange(ref m_iDueTime, -1);
                    if (iDue != -1)
                    {
                        iResult = WaitHandle.WaitAny(oWaitHandle, iDue, false);
                    }
                    else
                    {
                        // A period of -1 waits without timeout, so only one callback follows the
                        // due time.
                        iResult = WaitHandle.WaitAny(oWaitHandle, m_iPeriod, false);
                    }

                    // Index 0 is stop and 1 is change; any other result is a timeout, the only
                    // case that runs the callback.
                    if (iResult != 0 && iResult != 1 && m_objCallback != null)
                    {
                        m_objCallback(m_objState);
                    }
                }
#pragma warning disable CA1031 // Do not catch general exception types
                catch (Exception) { }
#pragma warning restore CA1031 // Do not catch general exception types
            }

            m_eventChangeEvent.Close();
            m_eventStopEvent.Close();

            m_eventChangeEvent = null;
            m_eventStopEvent = null;
            m_oThread = null;
        }
    }
}
