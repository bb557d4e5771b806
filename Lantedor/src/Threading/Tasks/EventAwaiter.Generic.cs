using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Lantedor.Threading.Tasks
{
    /// <summary>
    /// Provides a awaitable mechanism of raising or registering events.
    /// </summary>
    /// <typeparam name="T">The even argument type.</typeparam>
    public class EventAwaiter<T> : IDisposable
    {
        /// <summary>
        /// Creates an awaiter based on the given attach and detach actions.
        /// </summary>
        /// <param name="attach">Attach action for the event. </param>
        /// <param name="detach">Detach action for the event. </param>
        public EventAwaiter(Action<EventHandler<T>> attach, Action<EventHandler<T>> detach = null)
        {
            m_attachHandler = attach;
            m_detachHandler = detach;

            m_taskCompletionSource = new TaskCompletionSource<T>();

            m_handler = (_, e) =>
            {
                try
                {
                    bool allConditionsMet;
                    lock (((ICollection)m_predicates).SyncRoot)
                    {
                        allConditionsMet = m_predicates.All(condition => condition((e)));
                    }    
                                   
                    if (allConditionsMet)
                    {                        
                        m_taskCompletionSource.TrySetResult(e);                        
                    }
                }
                catch (Exception ex)
                {
                    m_taskCompletionSource.TrySetException(ex);
                }
            };

            attach(m_handler);
            m_effectiveDetachHandler = detach;

            m_taskCompletionSource.Task.ContinueWithInline(t => Interlocked.Exchange(ref m_effectiveDetachHandler, null)?.Invoke(m_handler));
        }

        /// <summary>
        /// Creates a copy of our event awaiter using the old attach and detach handlers.
        /// </summary>
        /// <param name="other"></param>
        EventAwaiter(EventAwaiter<T> other)
            : this(other.m_attachHandler, other.m_detachHandler)
        {
            m_predicates.AddRange(other.m_predicates);
        }

        /// <summary>
        /// The current task.
        /// </summary>
        public Task<T> Task
        {
            get { return m_taskCompletionSource.Task; }
        }

        /// <summary>
        /// Adds a predicate to be called with each event.
        /// Will continue to wait if all the conditions are not met.
        /// </summary>
        /// <param name="predicate">Predicate to be called with the event.</param>
        /// <returns>Itself.</returns>
        public EventAwaiter<T> With(Predicate<T> predicate)
        {            
            lock (((ICollection)m_predicates).SyncRoot)
            {
                m_predicates.Add(predicate);
            }

            return this;
        }

        /// <summary>
        /// Creates an copy to this event awaiter and raise it again. 
        /// </summary>
        /// <returns>The new awaiter.</returns>
        public EventAwaiter<T> WaitAgain()
        {
            return new EventAwaiter<T>(this);
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref m_effectiveDetachHandler, null)?.Invoke(m_handler);
        }

        private readonly List<Predicate<T>> m_predicates = new List<Predicate<T>>();
        private readonly TaskCompletionSource<T> m_taskCompletionSource;

        private readonly EventHandler<T> m_handler;
        private Action<EventHandler<T>> m_effectiveDetachHandler;

        private readonly Action<EventHandler<T>> m_attachHandler;
        private readonly Action<EventHandler<T>> m_detachHandler;
    }

}
