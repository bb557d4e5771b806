/*
 * A bounded queue of work items handled one at a time, in order, on its own background thread by the
 * handler given to the constructor. Items added with first priority go to the head of the queue. With
 * UseKeepAlive, a KeepAliveObject is handed to the handler whenever the queue has stayed empty for
 * KeepAlivePeriod milliseconds. QueueEmpty is raised each time the handler has emptied the queue.
 * The Security Center client (PlateReader.Extensions) sends its outbound LpmService calls through it.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Async
{
    public class AsyncProcess : IDisposable
    {
        private readonly LinkedList<object> m_queue = new LinkedList<object>();
        private readonly int m_maximumQueueSize;
        private readonly DelegateAsync m_handler;
        private readonly Thread m_thread;
        private bool m_disposed;
        private int m_keepAlivePeriod = Timeout.Infinite;
        private bool m_useKeepAlive;

        public event DelegateArgVoid QueueEmpty;

        public AsyncProcess(int maximumQueueSize, DelegateAsync handler)
        {
            m_maximumQueueSize = maximumQueueSize;
            m_handler = handler;
            m_thread = new Thread(Run) { IsBackground = true, Name = "AsyncProcess" };
            m_thread.Start();
        }

        /// <summary>
        /// Milliseconds of an empty queue after which a KeepAliveObject is handled.
        /// </summary>
        public int KeepAlivePeriod
        {
            get { return m_keepAlivePeriod; }
            set { lock (m_queue) { m_keepAlivePeriod = value; Monitor.PulseAll(m_queue); } }
        }

        public bool UseKeepAlive
        {
            get { return m_useKeepAlive; }
            set { lock (m_queue) { m_useKeepAlive = value; Monitor.PulseAll(m_queue); } }
        }

        public int QueueSize
        {
            get { lock (m_queue) { return m_queue.Count; } }
        }

        /// <summary>
        /// Queues the item at the tail; refused (false) when the queue is full or disposed.
        /// </summary>
        public bool AddProcessData(object data)
        {
            return Add(data, false);
        }

        /// <summary>
        /// Queues the item at the head, so it is handled next; refused (false) when the queue is full or disposed.
        /// </summary>
        public bool AddProcessDataFirstPriority(object data)
        {
            return Add(data, true);
        }

        /// <summary>
        /// Takes the item at the head out of the queue without handling it; null when the queue is empty.
        /// </summary>
        public object PopFirst()
        {
            lock (m_queue)
            {
                if (m_queue.Count == 0)
                {
                    return null;
                }

                var first = m_queue.First.Value;
                m_queue.RemoveFirst();
                return first;
            }
        }

        public void Clear()
        {
            lock (m_queue)
            {
                m_queue.Clear();
            }
        }

        public void Dispose()
        {
            lock (m_queue)
            {
                if (m_disposed)
                {
                    return;
                }

                m_disposed = true;
                m_queue.Clear();
                Monitor.PulseAll(m_queue);
            }

            if (Thread.CurrentThread != m_thread)
            {
                m_thread.Join(TimeSpan.FromSeconds(5));
            }
        }

        private bool Add(object data, bool first)
        {
            lock (m_queue)
            {
                if (m_disposed || m_queue.Count >= m_maximumQueueSize)
                {
                    return false;
                }

                if (first)
                {
                    m_queue.AddFirst(data);
                }
                else
                {
                    m_queue.AddLast(data);
                }

                Monitor.PulseAll(m_queue);
                return true;
            }
        }

        private void Run()
        {
            while (true)
            {
                object item;
                lock (m_queue)
                {
                    while (!m_disposed && m_queue.Count == 0)
                    {
                        var wait = m_useKeepAlive ? m_keepAlivePeriod : Timeout.Infinite;
                        if (!Monitor.Wait(m_queue, wait) && m_useKeepAlive && m_queue.Count == 0)
                        {
                            m_queue.AddLast(new KeepAliveObject());
                        }
                    }

                    if (m_disposed)
                    {
                        return;
                    }

                    item = m_queue.First.Value;
                    m_queue.RemoveFirst();
                }

                m_handler(item);

                bool empty;
                lock (m_queue)
                {
                    empty = m_queue.Count == 0 && !m_disposed;
                }

                if (empty)
                {
                    QueueEmpty?.Invoke();
                }
            }
        }
    }

    /// <summary>
    /// The item an <see cref="AsyncProcess"/> hands to its handler when it has been idle for its keep-alive period.
    /// </summary>
    public class KeepAliveObject
    {
    }
}
