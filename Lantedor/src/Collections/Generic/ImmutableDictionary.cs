/*
 * A dictionary for lookups from many threads without locking: reads go to the current immutable
 * copy, and an addition publishes a new copy under a lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Lantedor.Collections.Generic
{
    public class ImmutableDictionary<TKey, TValue>
    {
        private readonly object m_writeLock = new object();
        private Dictionary<TKey, TValue> m_items = new Dictionary<TKey, TValue>();

        public bool TryGetValue(TKey key, out TValue value)
        {
            return Volatile.Read(ref m_items).TryGetValue(key, out value);
        }

        /// <summary>
        /// Gets the value of the key, adding the one the factory makes when missing. The factory
        /// runs under the write lock when factoryInLock is true, else before taking it (it may
        /// then run more than once for one key, and the first value added wins).
        /// </summary>
        public TValue GetOrAdd(TKey key, Func<TKey, TValue> valueFactory, bool factoryInLock)
        {
            TValue value;
            if (TryGetValue(key, out value))
            {
                return value;
            }

            var created = factoryInLock ? default(TValue) : valueFactory(key);
            lock (m_writeLock)
            {
                if (m_items.TryGetValue(key, out value))
                {
                    return value;
                }

                value = factoryInLock ? valueFactory(key) : created;
                var copy = new Dictionary<TKey, TValue>(m_items);
                copy.Add(key, value);
                Volatile.Write(ref m_items, copy);
                return value;
            }
        }
    }
}
