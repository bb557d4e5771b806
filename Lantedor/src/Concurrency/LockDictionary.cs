/*
 * Hands out one shared lock object per string key, creating it on first request and keeping it for
 * the dictionary's lifetime, so callers naming the same key lock the same object.
 */
namespace Lantedor.Concurrency
{
    using System.Collections.Generic;

    /// <summary>LockDictionary</summary>
    public class LockDictionary
    {
        private readonly Dictionary<string, object> m_locks;

        public LockDictionary()
        {
            m_locks = new Dictionary<string, object>();
        }

        public object this[string lockId]
        {
            get
            {
                object lockObj;

                // Lookup and insert run under one lock, so two threads asking for a new key at
                // once still get the same object.
                lock (m_locks)
                {
                    if (!m_locks.TryGetValue(lockId, out lockObj))
                    {
                        lockObj = new object();
                        m_locks.Add(lockId, lockObj);
                    }
                }

                return lockObj;
            }
        }
    }
}
