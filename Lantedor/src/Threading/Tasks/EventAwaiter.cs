/*
 * Completes a task once an event fires while every condition added with With holds, then detaches
 * its handler. The constructor attaches the handler at once, and each raise of the event checks
 * all conditions under a lock. With no conditions, the first raise completes the task; a condition
 * that throws faults it. Detaching happens at most once, on completion or on Dispose.
 */
using System;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

namespace Lantedor.Threading.Tasks {
    public class EventAwaiter : IDisposable
    {
        public Task Task => m_taskCompletionSource.Task;

        private readonly TaskCompletionSource<bool> m_taskCompletionSource;
        private readonly EventHandler m_handler;
        private readonly Action<EventHandler> m_attachHandler;
        private readonly Action<EventHandler> m_detachHandler;

        private Action<EventHandler> m_effectiveDetachHandler;

        private readonly List<Func<bool>> m_predicates = new List<Func<bool>>();

        private EventAwaiter(EventAwaiter other)
            : this(other.m_attachHandler, other.m_detachHandler)
        {
            m_predicates.AddRange(other.m_predicates);
        }
        
        private EventAwaiter(Action<EventHandler> attach, Action<EventHandler> detach = null)
        {
            m_attachHandler = attach;
            m_detachHandler = detach;
            m_taskCompletionSource = new TaskCompletionSource<bool>();

            // Conditions are read under the same SyncRoot lock that With takes, so the list is
            // never changed while it is being enumerated.
            m_handler = (_, e) => {
                try {
                    bool completed;
                    lock (((ICollection)m_predicates).SyncRoot)
                        completed = m_predicates.All(condition => condition());
                    if (completed)
                        m_taskCompletionSource.TrySetResult(true);
                }
                catch (Exception exc) {
                    m_taskCompletionSource.TrySetException(exc);
                }
            };
            attach(m_handler);

            m_effectiveDetachHandler = detach;
            // Interlocked.Exchange clears the detach action as it takes it, so this continuation
            // and Dispose never both detach; when no detach action was given, the handler stays
            // attached.
            m_taskCompletionSource.Task.ContinueWithInline(t => Interlocked.Exchange(ref m_effectiveDetachHandler, null)?.Invoke(m_handler));
        }

        public EventAwaiter With(Func<bool> condition)
        {
            lock (((ICollection)m_predicates).SyncRoot)
                m_predicates.Add(condition);
            return this;
        }
        
        /// <summary>
        /// The new awaiter shares the attach and detach actions, copies the conditions, and
        /// attaches its own handler with a fresh task.
        /// </summary>
        public EventAwaiter WaitAgain() => new EventAwaiter(this);
        
        public void Dispose() => Interlocked.Exchange(ref m_effectiveDetachHandler, null)?.Invoke(m_handler);
        
        public static EventAwaiter<T> For<T>(Action<EventHandler<T>> attach, Action<EventHandler<T>> detach = null)
            => new EventAwaiter<T>(attach, detach);

        public static EventAwaiter For(Action<EventHandler> attach, Action<EventHandler> detach = null)
            => new EventAwaiter(attach, detach);
    }
}
