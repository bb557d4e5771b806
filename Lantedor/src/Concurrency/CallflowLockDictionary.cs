using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Lantedor.Concurrency
{
    /// <summary>
    /// Contains a dictionary of locks that can be retrieved by their id.
    /// </summary>
    /// <remarks>
    /// When not used for five minutes and not taken, each lock is released.
    /// </remarks>
    public sealed class CallflowLockDictionary : IDisposable
    {
        private static readonly TimeSpan CleanupCheckInterval = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan ExpirationDelay = TimeSpan.FromMinutes(5);

        private readonly Dictionary<string, CallflowLockItem> m_locks;
        private readonly Timer m_timer;

        /// <summary>
        /// Initializes a new instance of the CallflowLockDictionary class.
        /// </summary>
        public CallflowLockDictionary()
        {
            m_locks = new Dictionary<string, CallflowLockItem>();
            m_timer = new Timer(OnCleanupTimerCallback, null, (int)CleanupCheckInterval.TotalMilliseconds, (int)CleanupCheckInterval.TotalMilliseconds);
        }

        /// <summary>
        /// Returns a lock for the specified id.
        /// </summary>
        /// <param name="lockId">The id</param>
        /// <returns>The corresponding lock</returns>
        /// <remarks>
        /// A new lock is instantiated if one doesn't exists for that id.
        /// </remarks>
        public CallflowLock this[string lockId]
        {
            get
            {
                CallflowLockItem item;
                lock (m_locks)
                {
                    // If we do not contain the callflow lock yet
                    // Add it to our dictionnary
                    if (!m_locks.TryGetValue(lockId, out item))
                    {
                        item = new CallflowLockItem() { Lock = new CallflowLock(lockId) };
                        m_locks.Add(lockId, item);
                    }
                    // Update the access time of this lock if we use it.
                    item.LastUsage = DateTime.UtcNow;
                }
                return item.Lock;
            }
        }

        /// <summary>
        /// Gets the count of items in the dictionary.
        /// </summary>
        public int Count
        {
            get { return m_locks.Count; }
        }

        private void OnCleanupTimerCallback(object state)
        {
            try
            {
                lock (m_locks)
                {
                    var expirationTimestamp = DateTime.UtcNow - ExpirationDelay;
                    var expiring = m_locks.Values.Where(item => item.LastUsage < expirationTimestamp && !item.Lock.IsLockTaken).Select(item => item.Lock).ToList();
                    foreach (var timedOutLock in expiring)
                    {
                        m_locks.Remove(timedOutLock.FriendlyName);
                        timedOutLock.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                UnhandledException.OnUnhandledException(ex);
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Destroys everything.
        /// </summary>
        public void Dispose()
        {
            m_timer.Dispose();
            List<CallflowLock> locks;
            lock (m_locks)
            {
                locks = m_locks.Values.Select(item => item.Lock).ToList();
            }
            locks.ForEach(item => item.Dispose());
        }

        private class CallflowLockItem
        {
            public CallflowLock Lock { get; set; }
            public DateTime LastUsage { get; set; }
        }
    }
}
