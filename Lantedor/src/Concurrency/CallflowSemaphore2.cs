/*
 * Provides a counted semaphore for callflows. CurrentCount tracks units held, not units free, and
 * starts at the initial count. Take grants a claim immediately when CurrentCount plus the claim
 * fits within MaximumCount; otherwise it queues a CallflowLockSession. Release lowers the held
 * count and then grants queued sessions strictly from the front, stopping at the first one that
 * does not fit. Dispose fails every queued session with DisposedException, and all completions run
 * outside the lock.
 */
using System;
using System.Collections.Generic;
using Lantedor.Collections;
using Lantedor.Threading;

namespace Lantedor.Concurrency
{
    public sealed class CallflowSemaphore2 : IDisposable
    {
        #region Private Members

        /// <summary>
        /// Holds the waiting sessions. The front entry is granted next, and TakeWithPriority
        /// inserts at the front.
        /// </summary>
        private readonly CircularList<CallflowLockSession> m_sessions;

        #endregion

        #region Public Properties

        public bool IsDisposed { get; private set; }
        /// <summary>
        /// Counts the units currently held by granted sessions, within the range 0 to MaximumCount.
        /// </summary>
        public int CurrentCount { get; private set; }
        public int MaximumCount { get; private set; }
        /// <summary>
        /// The limit keeps the sum of two counts below int.MaxValue.
        /// </summary>
        public const int MaximumCountLimit = 0x3FFFFFFF;

        public ActionInvoker Invoker { get; set; }

        public bool ForceContextSwitch { get; set; }

        public Func<Exception> DisposedException { get; set; }

        #endregion

        #region Constructor

        public CallflowSemaphore2() : this(MaximumCountLimit, 0)
        {
        }

        /// <summary>
        /// initialCount is the number of units held from the start, so 0 means the whole
        /// MaximumCount is available.
        /// </summary>
        public CallflowSemaphore2(int maximumCount, int initialCount = 0)
        {
            if (maximumCount > MaximumCountLimit)
            {
                throw new ArgumentException("Value cannot be greater than than MaximumCountLimit.", "maximumCount");
            }

            if (initialCount > maximumCount)
                throw new ArgumentException("Value cannot be greater than maximumCount", "initialCount");

            if (initialCount < 0)
                throw new ArgumentException("Value cannot be lesser than zero.", "initialCount");

            m_sessions = new CircularList<CallflowLockSession>();
            MaximumCount = maximumCount;
            CurrentCount = initialCount;
            Invoker = ActionInvoker.ThreadPool;
            DisposedException = () => new ObjectDisposedException("CallflowSemaphore");
        }

        #endregion

        #region Public Functions

        public CallflowLockSession TakeOne()
        {
            return Take(1, false);
        }

        /// <summary>
        /// Takes every unit, so it is granted only when CurrentCount is zero.
        /// </summary>
        public CallflowLockSession TakeAll()
        {
            return Take(MaximumCount, false);
        }

        public CallflowLockSession Take(int count)
        {
            return Take(count, false);
        }

        public CallflowLockSession TakeWithPriority(int count)
        {
            return Take(count, true);
        }

        /// <summary>
        /// Example: with MaximumCount 4 and CurrentCount 3, Take(2) checks 5 &gt; 4, so the session
        /// is queued and returned still blocked.
        /// </summary>
        private CallflowLockSession Take(int count, bool prioritize)
        {
            if (count <= 0)
                throw new ArgumentException("Value must be greater than zero.", "count");

            if (count > MaximumCount)
                throw new ArgumentException("Value cannot be greater than MaximumCount", "count");

            CallflowLockSession session;
            lock (this)
            {
                if (IsDisposed)
                    throw DisposedException();

                session = new CallflowLockSession(this, count, ForceContextSwitch);
                if (CurrentCount + count <= MaximumCount)
                {
                    // With ForceContextSwitch set, the grant is dispatched through Invoker, so the
                    // caller's continuation does not resume on the Take caller's stack.
                    if (ForceContextSwitch)
                    {
                        Invoker.Invoke(session.Complete);
                    }
                    else
                    {
                        session.Complete();
                    }
                    // The units are counted under the lock even when completion is deferred, so
                    // concurrent Takes already see them as held.
                    CurrentCount += count;
                }
                else
                {
                    // A prioritized session jumps ahead of all earlier waiters. A plain session
                    // waits behind them.
                    if (prioritize)
                    {
                        m_sessions.AddFirst(session);
                    }
                    else
                    {
                        m_sessions.AddLast(session);
                    }
                }
            }

            return session;
        }

        public void ReleaseOne()
        {
            Release(1);
        }

        public void ReleaseAll()
        {
            Release(MaximumCount);
        }

        /// <summary>
        /// Example: with MaximumCount 4, CurrentCount 4 and a queue of [writer 4, reader 1],
        /// ReleaseOne lowers the count to 3. The writer would need 7 &gt; 4, so the loop stops
        /// there, and the reader stays queued even though it would fit.
        /// </summary>
        public void Release(int count)
        {
            if (count <= 0)
                throw new ArgumentException("Value must be greater than zero.", "count");

            if (count > MaximumCount)
                throw new ArgumentException("Value cannot be greater than MaximumCount", "count");

            List<CallflowLockSession> resumeQueue = null;
            lock (this)
            {
                // After Dispose, Release returns silently, so sessions disposed later do not
                // throw.
                if (IsDisposed)
                    return;

                if (count > CurrentCount)
                    throw new ArgumentException("Value must be greater than zero.", "count");

                CurrentCount -= count;

                while (m_sessions.Count > 0)
                {
                    CallflowLockSession session = m_sessions.PeekFirst();
                    // The sum is computed as long so it is compared before being narrowed back to
                    // int.
                    var newCount = (long)(CurrentCount + session.Count);
                    if (newCount > MaximumCount)
                    {
                        break;
                    }
                    if (resumeQueue == null)
                    {
                        resumeQueue = new List<CallflowLockSession>();
                    }

                    resumeQueue.Add(m_sessions.TakeFirst());
                    CurrentCount = (int)newCount;
                }
            }

            if (resumeQueue != null)
            {
                foreach (var resume in resumeQueue)
                {
                    // Grants are dispatched outside the lock through Invoker, in queue order.
                    Invoker.Invoke(resume.Complete);
                }
            }
        }

        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Dispose only does work on the first call. Sessions that were already granted are left
        /// alone. Queued sessions are completed with DisposedException through Invoker, and any
        /// later Take throws that exception.
        /// </summary>
        public void Dispose()
        {
            List<CallflowLockSession> sessions;
            lock (this)
            {
                if (IsDisposed)
                    return;

                IsDisposed = true;
                sessions = new List<CallflowLockSession>(m_sessions);
                m_sessions.Clear();
            }
            foreach (var session in sessions)
            {
                var capture = session;
                Invoker.Invoke(() => capture.Complete(DisposedException()));
            }
        }

        #endregion
    }
}
