// Stand-in for Microsoft.Ccr.Core.Port<T> (not served by NuGet): a thread-safe message queue.
using System.Collections.Concurrent;

namespace Microsoft.Ccr.Core
{
    public class Port<T>
    {
        private readonly ConcurrentQueue<T> m_items = new ConcurrentQueue<T>();

        public void Post(T item)
        {
            m_items.Enqueue(item);
        }

        public bool Test(out T item)
        {
            return m_items.TryDequeue(out item);
        }

        public int ItemCount
        {
            get { return m_items.Count; }
        }
    }
}
