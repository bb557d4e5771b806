/*
 * Runs delegates on a capped set of TQueueMsgThread workers. QueueDelegate gives a delegate to the
 * first worker that is idle, or creates a new worker while under the maximum, or else parks it in
 * a FIFO pending queue. CheckPending moves at most one pending delegate per call. It runs after
 * every worker batch and on a 30-second timer. The worker list doubles as the lock for both the
 * list and the pending queue, and Dispose stops the timer, drops pending work and waits for each
 * worker.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace Lantedor.Threading
{
    public class TLantedorThreadPool : IDisposable
    {
        private bool m_fDisposed;
        private List<TQueueMsgThread> m_lstThread;
        /// <summary>
        /// Holds delegates that found no idle worker and no room for a new one; read and changed
        /// under the m_lstThread lock.
        /// </summary>
        private Queue<VoidDelegate> m_qPending;
        private int m_iMaxThread;
        /// <summary>
        /// Fires CheckPending every 30 seconds, first 30 seconds after construction, so pending
        /// work still moves if no worker finishes a batch.
        /// </summary>
        private Timer m_timerSecurity;
        private ThreadPriority m_ePriority = ThreadPriority.Normal;
        private ApartmentState m_eApartmentState = ApartmentState.MTA;
        private bool m_fRunInBackground = true;
        private string m_szName = "";
        public bool IsUnitTest { get; set; }

        public TLantedorThreadPool(string szName, int iMaxThread, ThreadPriority ePriority, bool fRunInBackground)
            : this(szName, iMaxThread, ePriority, ApartmentState.MTA, fRunInBackground)
        {
        }

        public TLantedorThreadPool(string szName, int iMaxThread, ThreadPriority ePriority, ApartmentState eApartmentState, bool fRunInBackground)
        {
            m_lstThread = new List<TQueueMsgThread>();
            m_qPending = new Queue<VoidDelegate>();
            m_timerSecurity = new Timer(Timer_Security, null, 30000, 30000);
            m_iMaxThread = iMaxThread;
            m_ePriority = ePriority;
            m_eApartmentState = eApartmentState;
            m_fRunInBackground = fRunInBackground;
            m_szName = szName;
            IsUnitTest = false;
        }

        #region Dispose

        public void Dispose()
        {
            Dispose(-1);
        }

        public void Dispose(int timeout)
        {
            if (m_fDisposed == false)
            {
                Dispose(true, timeout);
                // Suppressed only after an explicit dispose, so the finalizer does not run
                // disposal a second time with its 30000 timeout.
                GC.SuppressFinalize(this);
            }
        }

        ~TLantedorThreadPool()
        {
            Dispose(false, 30000);
        }

        private void Dispose(bool fDisposing, int timeout)
        {
            if (m_timerSecurity != null)
            {
                m_timerSecurity.Dispose();
                m_timerSecurity = null;
            }

            // Pending delegates are discarded here, never run.
            m_qPending.Clear();
            lock (m_lstThread)
            {
                if (m_lstThread.Count > 0)
                {
                    List<WaitHandle> waithhandles = new List<WaitHandle>();

                    foreach (TQueueMsgThread thread in m_lstThread)
                    {
                        // Every worker is asked to stop before the first wait begins; a worker
                        // that returns no handle is not waited on.
                        WaitHandle evt = thread.BeginDispose(timeout);

                        if (evt != null)
                        {
                            waithhandles.Add(evt);
                        }
                    }

                    // semaphore not released in ASP when using WaitAnyCancel
                    // need to wait one by one...
                    foreach (WaitHandle itr in waithhandles.ToArray())
                    {
                        itr.WaitOne();
                    }

                    foreach (WaitHandle handle in waithhandles)
                    {
                        handle.Close();
                    }

                    // Emptied only after every wait has returned, so Status then reports zero
                    // threads.
                    m_lstThread.Clear();
                }
            }
            m_fDisposed = true;
        }
        #endregion

        /// <summary>
        /// Executes a delegate in the foreground thread pool.
        /// </summary>
        /// <param name="pFunc">The delegate to execute.</param>
        public void QueueDelegate(VoidDelegate pFunc)
        {
            // With fAddToPending true, a delegate that no worker can take is queued for later and
            // this call returns without running it.
            QueueDelegate(pFunc, true);
        }

        public string Status()
        {
            StringBuilder sResult = new StringBuilder();
            int iThread = 0;

            lock (m_lstThread)
            {
                sResult.AppendFormat("\r\nNumber of thread {0}\r\n", m_lstThread.Count);
                sResult.AppendFormat("\r\nNumber of pending functor {0}\r\n", m_qPending.Count);
                foreach (TQueueMsgThread oThread in m_lstThread)
                {
                    sResult.AppendFormat("Thread #{0}, Queue size = {1}, Executing = {2}\r\n", iThread, oThread.QueueSize, oThread.QueueExecuting.ToString());
                    iThread++;
                }
            }

            return sResult.ToString();
        }

        private void CheckPending()
        {
            lock (m_lstThread)
            {
                if (m_qPending.Count == 0)
                    return;

                // Peeked, then dequeued only once accepted, with fAddToPending false, so a
                // delegate still without a worker stays at the head instead of being queued a
                // second time at the tail.
                VoidDelegate pFunc = m_qPending.Peek();

                if (QueueDelegate(pFunc, false))
                    m_qPending.Dequeue();
            }
        }

        private bool QueueDelegate(VoidDelegate pFunc, bool fAddToPending)
        {
            try
            {
                lock (m_lstThread)
                {
                    foreach (TQueueMsgThread oThread in m_lstThread)
                    {
                        // A worker counts as idle only with an empty queue and nothing executing;
                        // the first such worker in list order gets the delegate.
                        if (oThread.QueueSize == 0 && !oThread.QueueExecuting)
                        {
                            oThread.QueueMessage(pFunc);
                            return true;
                        }
                    }

                    // Example: with a maximum of 4 and four busy workers, a fifth delegate goes to
                    // pending and the call returns false.
                    if (m_lstThread.Count < m_iMaxThread)
                    {
                        TQueueMsgThread oThread = new TQueueMsgThread(m_szName, m_ePriority, m_eApartmentState, Queue_Execute, null, null, null, null, 1, -1, m_fRunInBackground);
                        m_lstThread.Add(oThread);
                        oThread.QueueMessage(pFunc);
                        return true;
                    }

                    if (fAddToPending)
                    {
                        m_qPending.Enqueue(pFunc);
                    }
                }
            }
            catch (Exception) { }
            // Any exception in the lock block is swallowed and reported as false, the same result
            // as a delegate parked in pending.
            return false;
        }

        private void Queue_Execute(Queue qFunctor, object state)
        {
            foreach (VoidDelegate pFunc in qFunctor)
            {
                // Each delegate has its own try, so one throwing is written to Trace and the rest
                // of the batch still runs.
                try
                {
                    pFunc();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(string.Format("Exception {0} at \n{1}", ex.Message, ex.StackTrace.ToString()));
                }
            }

            VoidDelegate pCheckPending = () => CheckPending();
            // BeginInvoke runs CheckPending asynchronously, so this callback returns without
            // waiting for the m_lstThread lock.
            pCheckPending.BeginInvoke(null, null);
        }

        private void Timer_Security(object state)
        {
            CheckPending();
        }
    }
}
