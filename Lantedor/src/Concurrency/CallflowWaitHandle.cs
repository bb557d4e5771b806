/*
 * Works as a manual-reset event for callflows. Set releases every waiter and stays signaled until
 * Reset, and while it is signaled Wait completes at once. The awaiter list also serves as the
 * lock. Set takes a snapshot and clears the list under the lock, then runs the callbacks outside
 * it, either on the calling thread or in one thread-pool work item.
 */
using System.Collections.Generic;
using System.Threading;
using Lantedor.Threading;

namespace Lantedor.Concurrency
{
    /// <summary>
    /// CallflowWaitHandle is an alternative of <see cref="ManualResetEvent"/> that can be waited asynchronously.
    /// </summary>
    public class CallflowWaitHandle
    {
        #region Private Members

        private readonly List<Continuation> m_awaiters;
        private readonly bool m_executeCallbacksOnLocalThread;

        #endregion

        #region Public Properties

        public bool IsSignaled { get; private set; }

        #endregion

        #region Constructor

        public CallflowWaitHandle() : this(false)
        {
        }

        public CallflowWaitHandle(bool initialState) : this(initialState, false)
        {
        }

        /// <summary>
        /// With executeCallbacksOnLocalThread true, Set runs all released callbacks synchronously
        /// on the thread that calls it.
        /// </summary>
        public CallflowWaitHandle(bool initialState, bool executeCallbacksOnLocalThread)
        {
            m_awaiters = new List<Continuation>();
            IsSignaled = initialState;
            m_executeCallbacksOnLocalThread = executeCallbacksOnLocalThread;
        }

        #endregion

        #region Public Functions

        /// <summary>
        /// Reset leaves existing awaiters alone. It only makes later Waits queue.
        /// </summary>
        public void Reset()
        {
            lock (m_awaiters)
            {
                IsSignaled = false;
            }
        }

        /// <summary>
        /// Calling Set while already signaled does nothing, so each waiter is released at most
        /// once.
        /// </summary>
        public void Set()
        {
            List<Continuation> continuations;

            lock (m_awaiters)
            {
                if (IsSignaled == true)
                    return;

                continuations = new List<Continuation>(m_awaiters);
                m_awaiters.Clear();

                IsSignaled = true;
            }

            if (continuations.Count > 0)
            {
                if (m_executeCallbacksOnLocalThread)
                {
                    ExecuteCallbacks(continuations);
                }
                else
                {
                    // All released waiters run in this single work item, one after another.
                    ActionInvoker.ThreadPool.Invoke(() => ExecuteCallbacks(continuations));
                }
            }
        }

        public Continuation Wait()
        {
            Continuation awaiter = new Continuation();

            lock (m_awaiters)
            {
                if (IsSignaled == true)
                {
                    // While signaled, the awaiter is completed inline under the lock before it is
                    // returned.
                    awaiter.Callback();
                }
                else
                {
                    m_awaiters.Add(awaiter);
                }
            }

            return awaiter;
        }

        #endregion

        #region Private Static Functions

        /// <summary>
        /// Runs the callbacks in the order the Waits were registered. A callback that throws stops
        /// the ones after it.
        /// </summary>
        private static void ExecuteCallbacks(IEnumerable<Continuation> continuations)
        {
            foreach (var continuation in continuations)
            {
                continuation.Callback();
            }
        }

        #endregion
    }
}
