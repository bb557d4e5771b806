/*
 * The bounded queue of an active object: Enqueue waits while the queue is full and Dequeue while
 * it is empty; the timed forms throw MsgQueueTimeoutException when the wait runs out.
 */
using System.Collections.Generic;
using System.Threading;

namespace Lantedor.Threading.ActiveObject
{
    public class MsgQueue
    {
        private readonly Queue<object> m_items = new Queue<object>();
        private readonly int m_capacity;

        public MsgQueue(int capacity)
        {
            m_capacity = capacity;
        }

        public int Size
        {
            get
            {
                lock (m_items)
                {
                    return m_items.Count;
                }
            }
        }

        public void Enqueue(object item)
        {
            Enqueue(item, Timeout.Infinite);
        }

        public void Enqueue(object item, int millisecondsTimeout)
        {
            lock (m_items)
            {
                while (m_items.Count >= m_capacity)
                {
                    if (!Monitor.Wait(m_items, millisecondsTimeout))
                    {
                        throw new MsgQueueTimeoutException();
                    }
                }

                m_items.Enqueue(item);
                Monitor.PulseAll(m_items);
            }
        }

        public object Dequeue()
        {
            return Dequeue(Timeout.Infinite);
        }

        public object Dequeue(int millisecondsTimeout)
        {
            lock (m_items)
            {
                while (m_items.Count == 0)
                {
                    if (!Monitor.Wait(m_items, millisecondsTimeout))
                    {
                        throw new MsgQueueTimeoutException();
                    }
                }

                var item = m_items.Dequeue();
                Monitor.PulseAll(m_items);
                return item;
            }
        }

        public void Clear()
        {
            lock (m_items)
            {
                m_items.Clear();
                Monitor.PulseAll(m_items);
            }
        }
    }
}
