/*
 * Keeps released byte buffers on a stack and hands them out again before creating new ones. New
 * buffers come from a replaceable IBufferAllocator, which by default builds this pool's
 * MemoryBuffer. GetBuffer pops the most recently released buffer or asks the allocator for one
 * sized to the request, then adds the caller's reference; when the last reference goes,
 * MemoryBuffer.Release calls ReleaseBuffer to push it back. CleanUnusedBuffers trashes buffers
 * idle longer than UnusedBufferTimeout, or all idle ones, and lowers AllocatedBuffers to match.
 * One lock guards the stack and the disposed flag; after Dispose, returns are refused and the
 * buffer trashes itself.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Lantedor.Diagnostics;
using Lantedor.Diagnostics.Logging;


namespace Lantedor.Memory
{
    /// <summary>
    /// <para>Single-sized buffer pool.</para>
    /// <para>Released buffers are kept in the pool for reuse until they are cleaned.</para>
    /// </summary>
    public class SingleSizeBufferPool : IBufferPool, IDisposable
    {
        /// <summary>
        /// The name of this <see cref="SingleSizeBufferPool"/> 
        /// </summary>
        private const string MemBufferPoolUsrCommand = "Single-Sized Memory buffer pool";

        /// <summary>
        /// The amount of time to keep unused MemoryBuffers
        /// in memory without releasing the resource. The value is
        /// expressed in milliseconds.
        /// </summary>
        private const int MillisecondsToKeepUnusedBuffers = 2000;

        /// <summary>
        /// The allocator used to create new buffers.
        /// </summary>
        private IBufferAllocator m_allocator;

        /// <summary>
        /// Indicates whether or not the pool is disposed.
        /// </summary>
        private bool m_isDisposed;

        #region Public Properties

        /// <summary>
        /// Allocated buffers (total managed by this object)
        /// </summary>
        public int AllocatedBuffers
        {
            // Counts buffers created and not yet trashed: GetBuffer increments it once per
            // allocation, and only CleanUnusedBuffers decrements it.
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets the allocator.
        /// </summary>
        /// <value>The allocator.</value>
        public IBufferAllocator Allocator
        {
            // Write-only. GetBuffer uses whatever allocator is set at the moment it needs a new
            // buffer, so a replacement affects only later allocations and must not be null then.
            set { m_allocator = value; }
        }

        /// <summary>
        /// An object to lock on by any thread wishing to modify the list. 
        /// </summary>
        private readonly object m_availableBuffersLock = new object();

        /// <summary>
        /// A stack of buffers that are available. 
        /// </summary>
        private readonly Stack<MemoryBuffer> m_availableBuffers;

        /// <summary>
        /// Number of available buffers
        /// </summary>
        public int AvailableBuffers
        {
            get
            {
                // Read under the lock that guards every push and pop, so the count matches a
                // settled stack.
                lock (m_availableBuffersLock)
                {
                    return m_availableBuffers.Count;
                }
            }
        }


        /// <summary>
        /// The Name of the allocated memory pool. Used mostly for logging purpose.
        /// </summary>
        public string Name
        {
            get;
            private set;
        }

        /// <summary>
        /// Time to wait before considering that an unused <see cref="MemoryBuffer"/>
        /// should be released.
        /// </summary>
        /// <remarks>
        /// The default value of this property is <see cref="MillisecondsToKeepUnusedBuffers"/> milliseconds.
        /// </remarks>
        public TimeSpan UnusedBufferTimeout { get; set; }

        /// <summary>
        /// Number of used buffers
        /// </summary>
        public int UsedBuffers
        {
            // Example: 10 created buffers with 3 idle on the stack gives 7 in use.
            get { return AllocatedBuffers - AvailableBuffers; }
        }

        /// <summary>
        /// Source of ids passed to the allocator; the first buffer gets 0 and each allocation moves
        /// it up by one.
        /// </summary>
        private long IdAssignCount { get; set; }

        #endregion


        /// <summary>
        /// Creates a constrained size memory buffer pool of the specified <paramref name="name"/>.
        /// </summary>
        /// <param name="name">The name associated with the underlying memory pool.
        /// It will be logged along the pool usage and statistics.</param>
        /// <remarks>
        /// <see cref="UnusedBufferTimeout"/> will be set to a default value of <see cref="MillisecondsToKeepUnusedBuffers"/>.
        /// </remarks>
        public SingleSizeBufferPool(string name)
        {
            Name = name;
            AllocatedBuffers = 0;
            m_availableBuffers = new Stack<MemoryBuffer>();
            // Goes through the setter so m_allocator is filled; otherwise the first GetBuffer on
            // an empty stack would have no allocator to call.
            Allocator = new MemoryBufferAllocator(this);
            // Defaults to 2000 ms. It can be changed at any time and is read afresh by each
            // CleanUnusedBuffers call.
            UnusedBufferTimeout = TimeSpan.FromMilliseconds(MillisecondsToKeepUnusedBuffers);
        }

        #region IDisposable Implementation

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool isDisposing)
        {
            if (!m_isDisposed)
            {
                // Only the explicit path does work, since from the finalizer the stack and the
                // buffers' locks may already be finalized.
                if (isDisposing)
                {
                    lock (m_availableBuffersLock)
                    {
                        // Only idle buffers are on the stack. Buffers still held are trashed later
                        // by their own Release, once ReleaseBuffer refuses them.
                        while (m_availableBuffers.Count > 0)
                        {
                            IBuffer buf = m_availableBuffers.Pop();
                            (buf as MemoryBuffer).Trash();
                        }
                        // Set under the same lock ReleaseBuffer reads: a return that lands first
                        // is popped and trashed above, and one that comes later is refused.
                        m_isDisposed = true;
                    }
                }
            }
        }

        ~SingleSizeBufferPool()
        {
            Dispose(false);
        }

        #endregion

        /// <summary>
        /// Reserved for future use, currently not used.
        /// </summary>
        /// <param name="buffer">The buffer whose owner will be changed</param>
        /// <param name="newOwner">The new owner text to be associated with the buffer</param>
        public void ChangeBufferOwner(IBuffer buffer, string newOwner)
        {
        }

        /// <summary>
        /// Cleans all unused buffers in the pool that are candidates
        /// for garbage collection.
        /// </summary>
        /// <remarks>
        /// An unused buffer is considered a candidate for Garbage Collection
        /// if it has been released longer than <see cref="UnusedBufferTimeout"/>
        /// ago.
        /// </remarks>
        /// <param name="cleanAllBuffers">If true, the pool is fully cleared and the
        /// buffers explicitly free the allocated resources.</param>
        [UserCommand(MemBufferPoolUsrCommand)]
        [DebugMethod]
        public void CleanUnusedBuffers(bool cleanAllBuffers)
        {
            List<MemoryBuffer> recentlyUsedBuffers = new List<MemoryBuffer>();

            lock (m_availableBuffersLock)
            {
                if (cleanAllBuffers)
                {
                    // Lowered by the whole stack size in one step because every idle buffer is
                    // about to be trashed.
                    AllocatedBuffers -= m_availableBuffers.Count;
                    while (m_availableBuffers.Count > 0)
                    {
                        MemoryBuffer buffer = m_availableBuffers.Pop();
                        buffer.Trash();
                    }
                }
                else
                {
                    // Holds the buffers still too young to drop; because they are popped twice,
                    // pushing them back restores the original order, with the most recently
                    // released on top.
                    Stack<MemoryBuffer> recentBuffers = new Stack<MemoryBuffer>();
                    while (m_availableBuffers.Count > 0)
                    {
                        MemoryBuffer buffer = m_availableBuffers.Pop();
                        // Example with the 2 s default: a buffer whose LastUsed is 3 s old is
                        // trashed and uncounted, while one 1 s old is kept. LastUsed is the time
                        // MemoryBuffer.Release stamped when the buffer came back.
                        if (DateTime.UtcNow - buffer.LastUsed < UnusedBufferTimeout)
                        {
                            recentBuffers.Push(buffer);
                            continue;
                        }
                        --AllocatedBuffers;
                        buffer.Trash();
                    }
                    while (recentBuffers.Count > 0)
                    {
                        MemoryBuffer buffer = recentBuffers.Pop();
                        m_availableBuffers.Push(buffer);
                    }
                }
                recentlyUsedBuffers.Clear();
            }
        }

        /// <summary>
        /// Alias for CleanUnusedBuffers(false) used with the user command
        /// so that auto-generated GUI command doesn't try to invoke the method 
        /// asking for a bool value.
        /// </summary>
        public void CleanUnusedBuffers()
        {
            // Same as CleanUnusedBuffers(false): only buffers older than UnusedBufferTimeout are
            // trashed.
            CleanUnusedBuffers(false);
        }

        /// <summary>
        /// Attempts to retrieve an existing available Memory buffer.  If no existing
        /// buffer are free, the buffer pool will allocate a new buffer.
        /// </summary>
        /// <param name="size">The minimum size of the buffer to retrieve.</param>
        /// <param name="owner">The owner of the buffer</param>
        /// <param name="approx">If set to true and no available buffer matching of
        /// the requested size was found, a larger buffer will be returned if available.
        /// If set to false, the buffer factory will allocate a new buffer.</param>
        /// <returns>An allocated memory buffer. You must release that memory in a timely manner.</returns>
        public IBuffer GetBuffer(int size, string owner, bool approx)
        {
            IBuffer buf = null;
            // The requested size becomes the allocation size when a new buffer must be created.
            int minimumSizeOfTheMemBlock = size; // Legacy from the old memory pool
            // Only the pop and the counters are locked; allocation runs outside, so creating a
            // buffer never blocks other threads' releases.
            lock (m_availableBuffersLock)
            {
                if (m_availableBuffers.Count > 0)
                {
                    // Last-in first-out: the most recently released buffer is reused first,
                    // leaving older ones at the bottom for CleanUnusedBuffers.
                    buf = m_availableBuffers.Pop();
                }
            }
            if (buf == null)
            {
                try
                {
                    // The id is read before the increment, so ids run 0, 1, 2 and onward within
                    // one pool.
                    long newId;
                    lock (m_availableBuffersLock)
                    {
                        newId = IdAssignCount++;
                    }
                    buf = m_allocator.Alloc(newId, minimumSizeOfTheMemBlock);
                }
                finally
                {
                    lock (m_availableBuffersLock)
                    {
                        AllocatedBuffers++;
                    }
                }
            }
            // New buffers start at zero references, and reused ones are at zero on the stack, so
            // every handed-out buffer leaves here at one and the caller's single Release brings it
            // back.
            buf.AddRef();
            // Owner, DataSize and DataOffset are reset because a reused buffer still carries its
            // previous user's values.
            buf.Owner = owner;
            buf.DataSize = size;
            buf.DataOffset = 0;
            return buf;
        }

        /// <summary>
        /// Gets a buffer in the pool allocator of size at least <paramref name="size"/>.
        /// </summary>
        /// <param name="size">The minimum size, in bytes, of the buffer</param>
        /// <param name="owner">The owner of the buffer</param>
        /// <returns>The buffer requested or null if not available</returns>
        public IBuffer GetBuffer(int size, string owner)
        {
            // Same as the three-argument overload with approx set to true.
            return GetBuffer(size, owner, true);
        }

        /// <summary>
        /// Releases the specified buffer.
        /// </summary>
        /// <param name="buffer">The buffer to release.</param>
        public bool ReleaseBuffer(IBuffer buffer)
        {
            lock (m_availableBuffersLock)
            {
                // After Dispose nothing is accepted; false makes MemoryBuffer.Release trash the
                // buffer.
                if (m_isDisposed)
                {
                    // Returning false means we've failed to release buffer.
                    return false;
                }

                // Pushed without stamping LastUsed. MemoryBuffer.Release stamps it right after
                // this returns, and CleanUnusedBuffers ages the buffer from that stamp.
                m_availableBuffers.Push(buffer as MemoryBuffer);
                return true;
            }
        }

        /// <summary>
        /// Returns a string describing the state of the pool.
        /// </summary>
        public override string ToString()
        {
            return string.Format("AllocatedBuffers : {0}, AvailableBuffers : {1}, UsedBuffers : {2}",
                AllocatedBuffers, AvailableBuffers, UsedBuffers);
        }

        #region Nested type: MemoryBuffer
        /// <summary>
        /// Single-size buffer, thus can be considered as a leaf.
        /// </summary>
        internal class MemoryBuffer : IBuffer
        {
            private readonly int m_allocatedSize;
            private readonly long m_id;
            private byte[] m_data; // Actual Buffer allocated
            /// <summary>
            /// Guarded by m_lock; it is zero while the buffer sits on the pool's stack and one
            /// after GetBuffer hands it out.
            /// </summary>
            private int m_internalReferenceCount; // Reference count

            /// <summary>
            /// Set by Trash at the same moment the buffer's lock is disposed.
            /// </summary>
            private bool m_isTrashed; // Mark this buffer as one that should not be released, but gargage collected.

            // MemoryBufferPool sharing this buffer.
            private readonly IBufferPool m_memoryBufferPool;

            /// <summary>
            /// Instantiate a new Unallocated Memory buffer.
            /// </summary>
            /// <param name="memoryBufferPool">The bufferpool parent.</param>
            /// <param name="id">Buffer unique Id</param>
            /// <param name="size">The size in bytes of the Memory buffer.</param>
            public MemoryBuffer(IBufferPool memoryBufferPool, long id, int size)
            {
                m_memoryBufferPool = memoryBufferPool;
                m_id = id;
                // Starts unreferenced; GetBuffer's AddRef makes it one.
                m_internalReferenceCount = 0;
                m_data = new byte[size];
                m_allocatedSize = size;
                LastUsed = DateTime.UtcNow;
            }

            #region Public Properties

            /// <summary>
            /// Size of the buffer that was allocated.
            /// This does not take in account memory footprint of object and all that it references.
            /// </summary>
            public override int AllocatedSize
            {
                get { return m_allocatedSize; }
            }

            /// <summary>
            /// A buffer of data
            /// </summary>
            public sealed override byte[] Data
            {
                get { return m_data; }
                set { m_data = value; }
            }

            /// <summary>
            /// Size of the buffer being used within the allocated buffer. User Controlled.
            /// </summary>
            public override int DataSize { get; set; }

            /// <summary>
            /// Time of the buffer arrival
            /// </summary>
            public override DateTime FrameTime { get; set; }

            /// <summary>
            /// Last used time of this buffer.
            /// </summary>
            public sealed override DateTime LastUsed { get; set; }

            /// <summary>
            /// Reserved for future use, currently not used.
            /// </summary>
            public override string Owner { get; set; }

            /// <summary>
            /// BufferPoolUser fills it up when a buffer is received by socket from another
            /// source (camera)
            /// </summary>
            public override EndPoint ReceivedFrom { get; set; }

            /// <summary>
            /// Number of objects to hold a reference to it.
            /// </summary>
            public override int ReferenceCount
            {
                get
                {
                    try
                    {
                        // A read lock lets several ReferenceCount readers run together while still
                        // excluding AddRef and Release writes.
                        m_lock.EnterReadLock();

                        return m_internalReferenceCount;
                    }
                    finally
                    {
                        m_lock.ExitReadLock();
                    }
                }
            }

            /// <summary>
            /// A unique ID generated by the MemoryBufferPool
            /// </summary>
            public override long UniqueId
            {
                get { return m_id; }
            }

            #endregion

            /// <summary>
            /// Guards m_internalReferenceCount. Trash disposes it, after which AddRef, Release and
            /// ReferenceCount throw ObjectDisposedException, so a trashed buffer must never be
            /// handed out again.
            /// </summary>
            private ReaderWriterLockSlim m_lock = new ReaderWriterLockSlim();

            #region IBuffer Members

            public override void AddRef()
            {
                try
                {
                    // An exclusive write lock makes each increment atomic with respect to Release.
                    m_lock.EnterWriteLock();

                    m_internalReferenceCount++;
                }
                finally
                {
                    m_lock.ExitWriteLock();
                }
            }

            /// <summary>
            /// Decrease the reference count by 1.
            /// </summary>
            public override void Release()
            {
                bool mustBeReleased = false;

                try
                {
                    // Only one thread can hold upgradeable mode at a time, so two Release calls
                    // cannot both read the same count, and the write lock is taken only when there
                    // is something to decrement.
                    m_lock.EnterUpgradeableReadLock();

                    // A zero count means no reference is left to drop; the call does nothing, so
                    // an extra Release cannot push the buffer onto the stack twice.
                    if (m_internalReferenceCount != 0)
                    {
                        try
                        {
                            m_lock.EnterWriteLock();

                            --m_internalReferenceCount;
                            mustBeReleased = (m_internalReferenceCount == 0);
                        }
                        finally
                        {
                            m_lock.ExitWriteLock();
                        }
                    }
                }
                finally
                {
                    m_lock.ExitUpgradeableReadLock();
                }

                // This function must not hold the lock as it might lead to infinite
                // lock scenario.
                if (mustBeReleased)
                {
                    // Goes back to the pool when there is one. When there is none, or the pool
                    // refuses because it is disposed, the buffer is trashed instead.
                    if (m_memoryBufferPool == null || !m_memoryBufferPool.ReleaseBuffer(this))
                    {
                        // If there's an error we trash it as last resort.
                        Trash();
                    }

                    //Update last time of usage of this buffer
                    LastUsed = DateTime.UtcNow;
                }
            }

            #endregion

            #region Overrides

            public override string ToString()
            {
                return string.Format("UniqueId={0} DataSize={1} RefCount={2}", UniqueId, DataSize, ReferenceCount);
            }

            #endregion

            #region Disposal

            /// <summary>
            /// Only the first call disposes the lock; later calls see m_isTrashed and do nothing.
            /// </summary>
            internal void Trash()
            {
                if (!m_isTrashed)
                {
                    if (m_lock != null)
                    {
                        m_lock.Dispose();
                    }

                    m_isTrashed = true;
                }
            }
            #endregion
        }
        #endregion

        #region Nested type: MemoryBufferAllocator
        /// <summary>
        /// Factory class for Memory Buffer.
        /// </summary>
        internal class MemoryBufferAllocator : IBufferAllocator
        {
            /// <summary>
            /// The pool every buffer from this allocator is bound to, so their last Release returns
            /// them there.
            /// </summary>
            private readonly IBufferPool m_memoryBufferPool;

            /// <summary>
            /// Creates an allocator for buffers owned by the given pool.
            /// </summary>
            /// <param name="memoryBufferPool">The pool owning the allocated buffers.</param>
            public MemoryBufferAllocator(IBufferPool memoryBufferPool)
            {
                m_memoryBufferPool = memoryBufferPool;
            }

            #region IBufferAllocator Members

            /// <summary>
            /// Example: Alloc(5, 4096) gives a 4096-byte buffer with id 5, zero references and
            /// LastUsed set to now.
            /// </summary>
            public IBuffer Alloc(long uniqueId, int size)
            {
                return new MemoryBuffer(m_memoryBufferPool, uniqueId, size);
            }

            #endregion
        }
        #endregion

        #region Debug functions

        /// <summary>
        /// Show the buffer pool status
        /// </summary>
        [UserCommand(MemBufferPoolUsrCommand)]
        [DebugMethod]
        internal void ShowStatus()
        {
            // Writes a framed header naming the pool, followed by the ToString counts, to the
            // debug output.
            DebugMethodContext.Output.AppendLine("------------------------------------------------------------------------");
            DebugMethodContext.Output.AppendFormat(" {0} : Overall status\r\n", Name);
            DebugMethodContext.Output.AppendLine("------------------------------------------------------------------------");
            DebugMethodContext.Output.AppendLine(ToString());
        }
        #endregion
    }
}
