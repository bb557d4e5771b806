/*
 * Hands out fixed-size byte buffers, reusing released ones from a linked list. Larger requests go
 * to a MemoryBufferPool when allowed and are refused otherwise. GetBuffer takes the most recently
 * released buffer from the front of the list, or builds a new one at the pool's full size. When
 * the last reference is dropped, MemoryBuffer.Release calls ReleaseBuffer, which stamps LastUsed
 * and puts the buffer back at the front, so buffers nearer the tail were returned earlier;
 * CleanUnusedBuffers trims from that end. One lock guards the list, and after Dispose
 * ReleaseBuffer refuses returns, so late releases end in Trash.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Lantedor.Diagnostics.Logging;


namespace Lantedor.Memory
{
    /// <summary>
    /// A size constrained memory buffer pool.  This pool will not allow allocation of buffers over the given size.  The pool will never release memory. It's only intended to be use for light weight memory pool. 
    /// There is no concept of reference counting. When you release a buffer, it's ready to be reused without any reference counting should be zero.
    /// </summary>
    public class SizeConstrainedMemoryBufferPool : IBufferPool, IDisposable
    {
        #region Unused Memory Buffers Timeout
        // The amount of time to keep unused MemoryBuffers
        // in memory without releasing the resource. The value is
        // expressed in ticks.
        private const long OldEnoughToDie = 300000000; //30 seconds
        #endregion

        #region Public Properties

        /// <summary>
        /// Allocated buffers (total managed by this object)
        /// </summary>
        public int AllocatedBuffers
        {
            // Counts buffers this pool created and has not yet trashed, whether idle or held by
            // callers: GetBuffer increments it, while Dispose and CleanUnusedBuffers decrement it.
            // Buffers served by the secondary pool are never counted here.
            get { return m_totalAllocatedBuffer; }
        }

        /// <summary>
        /// Gets or sets the allocator.
        /// </summary>
        /// <value>The allocator.</value>
        public IBufferAllocator Allocator
        {
            set { }
        }

        /// <summary>
        /// Number of available buffers
        /// </summary>
        public int AvailableBuffers
        {
            get
            {
                // Read under the same lock that GetBuffer and ReleaseBuffer hold, so the count
                // never reflects a half-finished insert or removal.
                lock (m_stackLock)
                {
                    return m_buffers.Count;
                }
            }
        }

        /// <summary>
        /// The number of buffer available for use.
        /// </summary>
        public int BufferAvailableCount
        {
            // Same value as AvailableBuffers, read under the same lock; OutputStats uses this one.
            get
            {
                int count;
                lock (m_stackLock)
                {
                    count = m_buffers.Count;
                }
                return count;
            }
        }

        /// <summary>
        /// The Name of the allocated memory pool. Used mostly for logging purpose.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Number of used buffers
        /// </summary>
        public int UsedBuffers
        {
            get { return 0; }
        }

        /// <summary>
        /// Next id for a newly created buffer; the first buffer gets 0 and each creation moves it
        /// up by one.
        /// </summary>
        private long IdAssignCount { get; set; }

        /// <summary>
        /// Logger object
        /// </summary>
        private ILogger Logger { get; set; }

        #endregion

        #region Members

        /// <summary>
        /// Guards m_buffers and the m_isDisposed flag, and covers the counter updates made inside
        /// GetBuffer, ReleaseBuffer, Dispose and CleanUnusedBuffers.
        /// </summary>
        private readonly object m_stackLock = new object();

        /// <summary>
        /// Idle buffers only. ReleaseBuffer adds at the front and GetBuffer takes from the front,
        /// so reuse is last-in first-out. The tail keeps the buffers returned earliest, which
        /// CleanUnusedBuffers examines first.
        /// </summary>
        private readonly LinkedList<MemoryBuffer> m_buffers = new LinkedList<MemoryBuffer>();

        #endregion

        /// <summary>
        /// Size constrained Memory Buffer pool is contructed with <paramref name="name"/> and a fixed <paramref name="bufferSize"/>
        /// </summary>
        /// <param name="name">The Name of the <see cref="SizeConstrainedMemoryBufferPool"/> used for logging</param>
        /// <param name="bufferSize">The maximum bufferSize that can be allocated by this object</param>
        /// <param name="allowInvalidSize"><see langword="true"/>If you allow allopation of more than a buffer size. <see langword="false"/> otherwise.</param>
        public SizeConstrainedMemoryBufferPool(string name, int bufferSize, bool allowInvalidSize = true)
        {
            // Every buffer this pool creates gets exactly this many bytes whatever size was
            // requested, so any idle buffer can serve any request up to this limit.
            m_bufferSize = bufferSize;
            Name = name;
            m_totalAllocatedBuffer = 0;
            Logger = GlobalLogManager.CreateInstanceLogger(this);
            // With allowInvalidSize at its default of true, requests above m_bufferSize go to a
            // secondary MemoryBufferPool; with false no secondary pool exists and GetBuffer throws
            // for them.
            if (allowInvalidSize)
            {
                m_invalidBufferPool = new MemoryBufferPool(name);
            }
        }

        #region Dispose

        /// <summary>
        /// IDisposable implementation
        /// </summary>
        public void Dispose()
        {
            // Only the first call does anything; later calls find m_isDisposed already set.
            if (!m_isDisposed)
            {
                // The secondary pool exists only when the constructor was given allowInvalidSize
                // true.
                if (m_invalidBufferPool != null)
                {
                    m_invalidBufferPool.Dispose();
                }

                Logger.Dispose();

                // Only idle buffers are in the list, so only those are trashed here. Buffers still
                // held by callers come back later; ReleaseBuffer refuses them because m_isDisposed
                // is set under this same lock, and their own Release then trashes them.
                lock (m_stackLock)
                {
                    LinkedListNode<MemoryBuffer> iterator;
                    while ((iterator = m_buffers.Last) != null)
                    {
                        iterator.Value.Trash();
                        m_buffers.RemoveLast();
                        m_totalAllocatedBuffer--;
                    }
                    m_isDisposed = true;
                }
            }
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
        /// Clean the unused buffer. This object kee
        /// </summary>
        /// <param name="cleanAllBuffers">Will clean up all the buffers.</param>
        public void CleanUnusedBuffers(bool cleanAllBuffers)
        {
            // The secondary pool is cleaned with the same flag before this pool's own list, so one
            // call trims both.
            if (m_invalidBufferPool != null)
            {
                m_invalidBufferPool.CleanUnusedBuffers(cleanAllBuffers);
            }

            lock (m_stackLock)
            {
                DateTime utcNow = DateTime.UtcNow;
                LinkedListNode<MemoryBuffer> iterator;
                // Walks from the tail, where the earliest-returned buffers sit, and stops at the
                // first buffer still too young, because every buffer nearer the front was returned
                // after it.
                while ((iterator = m_buffers.Last) != null)
                {
                    // OldEnoughToDie is in DateTime ticks of 100 ns, so 300000000 ticks is 30
                    // seconds. A buffer idle for 31 s is trashed, while one idle for 30 s or less
                    // ends the walk. With cleanAllBuffers true the age test is skipped and the
                    // whole list is emptied.
                    if (!cleanAllBuffers)
                    {
                        //Did we rest enough ?
                        if (utcNow.Ticks - iterator.Value.LastUsed.Ticks <= OldEnoughToDie)
                        {
                            //Too soon to start deleting, let's skip this buffer for now.
                            break;
                        }
                    }

                    iterator.Value.Trash();
                    m_buffers.RemoveLast();
                    m_totalAllocatedBuffer--;
                }
            }
        }

        /// <summary>
        /// A reference-counted byte array owned by this pool. The count moves through Interlocked,
        /// and reaching zero hands the buffer back through ReleaseBuffer.
        /// </summary>
        private class MemoryBuffer : IBuffer
        {
            #region Privates
            private readonly int m_allocatedSize;
            private readonly long m_id;

            private byte[] m_data; // Actual Buffer allocated
            private int m_internalReferenceCount; // Reference count

            private bool m_isTrashed; // Mark this buffer as one that should not be released, but gargage collected.

            // MemoryBufferPool sharing this buffer.
            private readonly IBufferPool m_memoryBufferPool;
            #endregion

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
            public override byte[] Data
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
                get { return m_internalReferenceCount; }
            }

            /// <summary>
            /// A unique ID generated by the MemoryBufferPool
            /// </summary>
            public override long UniqueId
            {
                get { return m_id; }
            }

            #endregion

            #region Constructors
            public MemoryBuffer(IBufferPool memoryBufferPool, int size, bool immediateUsage, long uniqueId)
            {
                m_memoryBufferPool = memoryBufferPool;
                // GetBuffer passes immediateUsage true for new buffers, so they start with the
                // caller's single reference and need no AddRef. Reused buffers sit at zero in the
                // list, and GetBuffer raises them to one.
                m_internalReferenceCount = immediateUsage ? 1 : 0;
                m_data = new byte[size];
                m_allocatedSize = size;
                LastUsed = DateTime.UtcNow;
                m_id = uniqueId;
            }
            #endregion

            #region IBuffer Members

            public override void AddRef()
            {
                // Interlocked lets concurrent holders add references without taking the pool lock.
                Interlocked.Increment(ref m_internalReferenceCount);
            }

            public override void Release()
            {
                // Interlocked.Decrement makes exactly one caller see zero, so the buffer goes back
                // once per cycle. Each AddRef, plus the initial reference, must be matched by
                // exactly one Release; an extra call drives the count below zero and the buffer is
                // not returned again.
                int count = Interlocked.Decrement(ref m_internalReferenceCount);
                if (count == 0)
                {
                    // Goes back to the pool when there is one. When there is none, or the pool
                    // refuses because it is disposed, the buffer is trashed instead of kept.
                    if (m_memoryBufferPool == null || !m_memoryBufferPool.ReleaseBuffer(this))
                    {
                        // If there's an error we trash it as last resort.
                        Trash();
                    }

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
            /// Only the first call changes state; later calls find the flag already set.
            /// </summary>
            internal void Trash()
            {
                if (!m_isTrashed)
                {
                    m_isTrashed = true;
                }
            }
            #endregion
        }

        #region ReleaseBuffer

        /// <summary>
        /// Release the buffer and put it back into the pool.
        /// </summary>
        /// <param name="b">The buffer to be released.</param>
        public bool ReleaseBuffer(IBuffer b)
        {
            // Only MemoryBuffer can be released in this pool.
            // If you try to release a MemoryBuffer owned
            // by a different MemoryBufferPool, Bad Things(tm)
            // will happen.
            lock (m_stackLock)
            {
                // After Dispose the pool accepts nothing; false tells MemoryBuffer.Release to
                // trash the buffer.
                if (m_isDisposed)
                {
                    // Returning false means we've failed to release buffer.
                    return false;
                }
                // Direct cast: an IBuffer that is not this pool's nested MemoryBuffer throws
                // InvalidCastException here.
                MemoryBuffer buf = (MemoryBuffer)b;
                // Stamped under the lock at the moment of insertion; CleanUnusedBuffers compares
                // this age against OldEnoughToDie.
                buf.LastUsed = DateTime.UtcNow;
                m_buffers.AddFirst(buf);

                // Stat count
                ++m_releaseBufferCount;
                return true;
            }
        }
        #endregion

        #region New GetBuffer

        /// <summary>
        /// Get a unallocated buffer which is guaranteed to be the size given. OR null if the size is above our constrains. In that case, we try to allocate from our secondary pool.
        /// </summary>
        /// <param name="size">The requested size of the memory buffer</param>
        /// <param name="owner">A string description of the buffer owner. Not used in current implementation</param>
        /// <returns>An allocated memory buffer. You must release that memory in a timely manner.</returns>
        public IBuffer GetBuffer(int size, string owner)
        {
            // Requests above the limit are delegated whole when a secondary pool exists, and they
            // never touch this pool's list or counters.
            if (size > m_bufferSize && m_invalidBufferPool != null)
            {
                return m_invalidBufferPool.GetBuffer(size, owner);
            }

            MemoryBuffer buffer = null;
            long newId = 0;
            // Example with m_bufferSize 1500 and no secondary pool: a request for 1501 throws
            // ArgumentOutOfRangeException, while 1500 or less goes on.
            if (size > m_bufferSize)
            {
                throw new ArgumentOutOfRangeException(string.Format("Invalid buffer request. Buffer size requested:{0}, maximum:{1} [{2}]", size, m_bufferSize, owner));
            }

            lock (m_stackLock)
            {
                // Only the list bookkeeping runs under the lock, while the buffer itself is built
                // after the lock is left. The total is raised here so it already counts the buffer
                // about to be created.
                if (m_buffers.Count > 0)
                {
                    buffer = m_buffers.First.Value;
                    m_buffers.RemoveFirst();
                }
                else
                {
                    //No more buffers in our pool. Let's create a new one.
                    m_totalAllocatedBuffer++;
                    newId = IdAssignCount++;
                }
                ++m_getBufferCount;
            }

            if (buffer != null)
            {
                // A reused buffer comes out of the list at zero references; this AddRef gives the
                // caller its one reference.
                buffer.AddRef();
            }
            else
            {
                // Allocated at m_bufferSize rather than size. With m_bufferSize 1500 and size 200,
                // the array is 1500 bytes and DataSize is 200.
                buffer = new MemoryBuffer(
                    this,
                    m_bufferSize,
                    true,
                    newId);
            }

            // Owner, DataSize and DataOffset are set on every hand-out because a reused buffer
            // still carries the values of its previous user.
            buffer.Owner = owner;
            buffer.DataSize = size;
            buffer.DataOffset = 0;
            return buffer;
        }


        /// <summary>
        /// This function will behave like <see cref="GetBuffer(int, string)"/>
        /// See the two arguments method comments.
        /// </summary>
        public IBuffer GetBuffer(int size, string owner, bool approx)
        {
            return GetBuffer(size, owner);
        }

        #endregion

        /// <summary>
        /// Provides basic debugging info on the memory block allocations.
        /// </summary>
        /// <returns>A generic string containing allocated buffers, buffers available and number of getbuffer and releasebuffer called</returns>
        public string OutputStats()
        {
            return string.Format("{0} buffers allocated. {1} available. {2} getBuffer called. {3} releaseBuffer called.", m_totalAllocatedBuffer, BufferAvailableCount, m_getBufferCount, m_releaseBufferCount);
        }

        #region Privates :
        /// <summary>
        /// Size in bytes of every buffer this pool creates, and the largest request it serves from
        /// its own list.
        /// </summary>
        private readonly int m_bufferSize;
        /// <summary>
        /// Reference counter
        /// </summary>
        private int m_getBufferCount;

        /// <summary>
        /// Set under m_stackLock in Dispose and read under it in ReleaseBuffer, so a return either
        /// lands before disposal and is trashed with the list, or is refused afterward.
        /// </summary>
        private bool m_isDisposed;

        /// <summary>
        /// Reference counter
        /// </summary>
        private int m_releaseBufferCount;

        /// <summary>
        /// Reference counter
        /// </summary>
        private int m_totalAllocatedBuffer;

        /// <summary>
        /// Pool used for invalidSized buffers.
        /// </summary>
        private readonly MemoryBufferPool m_invalidBufferPool;
        #endregion
        #region Debug Functions
        /// <summary>
        /// Show the buffer pool light weight status
        /// </summary>
        [DebugMethod(DisplayName = "Show SizeConstrainedMemoryBufferPool status")]
        internal void ShowLightWeightStatus()
        {
            // Writes a framed header naming the pool, followed by the OutputStats line, to the
            // debug output.
            DebugMethodContext.Output.AppendLine("------------------------------------------------------------------------");
            DebugMethodContext.Output.AppendFormat(" {0} : Overall status (light weight buffer pool)\r\n", Name);
            DebugMethodContext.Output.AppendLine("------------------------------------------------------------------------");
            DebugMethodContext.Output.AppendLine(OutputStats());
        }
        #endregion
    }
}
