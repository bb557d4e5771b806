/*
 * Runs callers' actions one at a time on a single background thread, and each caller blocks until
 * its own action has finished. Invoke wraps the action so it signals a per-call event, enqueues it
 * under a lock and wakes the worker through an auto-reset event. The worker drains the queue, then
 * waits on either that event or the disposal event, and exits once the disposed flag is set.
 * Exceptions thrown by actions are logged and never reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Lantedor.Updater.Shared.Diagnostics;

namespace Lantedor.Updater.Shared.Threading
{
    /// <summary>
    /// Action queue to enforce thread safeness across the service.
    /// </summary>
    public sealed class ActionQueue : IDisposable
    {
        /// <summary>
        /// Manual-reset, so once Dispose sets it, it stays signalled and wakes the worker from any
        /// later wait.
        /// </summary>
        private readonly ManualResetEvent m_disposedEvent;
        /// <summary>
        /// Auto-reset, so several Sets made while the worker is busy collapse into one wake-up.
        /// This is why the worker empties the whole queue before it waits again.
        /// </summary>
        private readonly AutoResetEvent m_newActionPendingEvent;
        private readonly object m_pendingActionsSyncRoot = new object();
        private readonly Queue<Action> m_pendingActions;
        private readonly Thread m_synchronizationThread;
        /// <summary>
        /// Kept so Invoke can tell when it is being called from the worker thread itself.
        /// </summary>
        private readonly int m_synchronizationThreadId;
        private bool m_disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="ActionQueue"/> class.
        /// </summary>
        public ActionQueue()
        {
            m_newActionPendingEvent = new AutoResetEvent(false);
            m_disposedEvent = new ManualResetEvent(false);
            m_pendingActions = new Queue<Action>(10);

            m_synchronizationThread = new Thread(SynchronizationThread);
            // A background thread, so it does not keep the process alive at exit.
            m_synchronizationThread.IsBackground = true;
            m_synchronizationThread.Name = "ActionQueue";
            m_synchronizationThread.Start();
            m_synchronizationThreadId = m_synchronizationThread.ManagedThreadId;
        }

        /// <summary>
        /// Disposes ths action queue while ensuring that all pending actions were done consequently.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (m_disposed)
                return;

            // The flag is set before the events are closed, so the worker loop and later Invoke
            // calls see disposal first.
            m_disposed = true;

            if (!disposing)
                return;

            m_disposedEvent.Set();

            // The worker must leave its loop before the events it waits on are closed.
            if (Thread.CurrentThread.ManagedThreadId != m_synchronizationThreadId)
                m_synchronizationThread.Join();

            // Queued actions that have not run yet are executed here, so their callers are released.
            Action pending;
            while ((pending = GetAction()) != null)
                pending();

            m_disposedEvent.Close();
            m_newActionPendingEvent.Close();
        }

        /// <summary>
        /// Invokes an action on the internal thread.
        /// </summary>
        public void Invoke(Action action)
        {
            if (m_disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }

            // ObjectDisposedException from events that Dispose has closed is swallowed, so an
            // Invoke that races with disposal simply returns.
            try
            {
                // A per-call event lets this caller wait for exactly its own action and not for
                // others in the queue.
                using (var task = new AutoResetEvent(false))
                {
                    Action actionToExecute =
                        () =>
                        {
                            try
                            {
                                action();
                            }
                            catch (Exception ex)
                            {
                                // The exception is logged here, so Invoke returns normally even
                                // when the action failed.
                                Logger.Instance.WriteError(ex);
                            }
                            finally
                            {
                                task.Set();
                            }
                        };

                    // From the worker itself, the call would enqueue the action and then wait on
                    // the only thread that could run it, so it throws instead.
                    if (Thread.CurrentThread.ManagedThreadId == m_synchronizationThreadId)
                    {
                        throw new InvalidOperationException("Deadlock has been detected.");
                    }

                    lock (m_pendingActionsSyncRoot)
                    {
                        if (m_disposed)
                            throw new ObjectDisposedException(GetType().Name);
                        m_pendingActions.Enqueue(actionToExecute);
                    }

                    m_newActionPendingEvent.Set();

                    // Returns once the wrapper's finally block has set the event, whether or not
                    // the action succeeded.
                    task.WaitOne();
                }
            }
            catch (ObjectDisposedException)
            {
                //Eat it.
            }
        }

        /// <summary>
        /// Gets the <see cref="Action"/> to call from the queue.
        /// </summary>
        private Action GetAction()
        {
            // Returns null when the queue is empty instead of blocking, so the worker can fall
            // through to its wait.
            lock (m_pendingActionsSyncRoot)
            {
                if (m_pendingActions.Count > 0)
                {
                    return m_pendingActions.Dequeue();
                }
            }

            return null;
        }

        private void SynchronizationThread()
        {
            // Waiting on both handles lets Dispose wake the worker even when no action is pending.
            var waitHandles = new WaitHandle[] { m_newActionPendingEvent, m_disposedEvent };
            do
            {
                var action = GetAction();
                if (action != null)
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.WriteError(ex.Message);
                    }

                    // After running an action the loop goes straight back to the queue without
                    // waiting, so queued work is drained in order.
                    if (!m_disposed)
                        continue;
                }

                if (!m_disposed)
                {
                    WaitHandle.WaitAny(waitHandles);
                }
            }
            while (!m_disposed);
        }
    }
}
