/*
 * The reader/writer lock that guards a logger's handlers.
 */
using System;
using System.Threading;

namespace Lantedor.Diagnostics.Logging.Core
{
    public sealed class HandlerLock
    {
        private readonly ReaderWriterLockSlim m_lock;

        public HandlerLock(bool supportsRecursion)
        {
            m_lock = new ReaderWriterLockSlim(supportsRecursion ? LockRecursionPolicy.SupportsRecursion : LockRecursionPolicy.NoRecursion);
        }

        public IDisposable ReadLock()
        {
            return m_lock.ReadLock();
        }

        public IDisposable WriteLock()
        {
            return m_lock.WriteLock();
        }
    }
}
