/*
 * A buffer pool that keeps nothing: every request allocates a new buffer, and a released buffer
 * is refused so that it is left to the garbage collector. For one-off reads that should not hold
 * memory in a pool.
 */
using System;
using System.Threading;

namespace Lantedor.Memory
{
    public sealed class PoollessBufferPool : IBufferPool, IDisposable
    {
        private long m_nextId;

        public IBuffer GetBuffer(int size, string owner)
        {
            return new MemoryBuffer(this, Interlocked.Increment(ref m_nextId), size);
        }

        public IBuffer GetBuffer(int size, string owner, bool approx)
        {
            return GetBuffer(size, owner);
        }

        public bool ReleaseBuffer(IBuffer buffer)
        {
            return false;
        }

        public void ChangeBufferOwner(IBuffer buffer, string newOwner)
        {
        }

        public void CleanUnusedBuffers(bool cleanAllBuffers)
        {
        }

        public void Dispose()
        {
        }
    }
}
