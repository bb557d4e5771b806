/*
 * Hands out pooled byte buffers from two fixed-size pools, one of small buffers and one of normal
 * buffers. It can also record the allocation stack of each buffer handed out, so buffers that are
 * never returned can be reported. Each BufferPool keeps released buffers on a concurrent stack and
 * allocates a new array only when the stack is empty, counting requests, new arrays and returns.
 * Four debug commands clear the pools, print their statistics, and switch stack capture on or off
 * at run time.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using Lantedor.Diagnostics.Logging;
using Lantedor.Diagnostics.Logging.Core;
using Lantedor.Utils;

namespace Lantedor.Serialization.Memory
{
    /// <summary>Base implementation for a buffer manager.</summary>
    public sealed class PooledBufferManager : Loggable
    {
        /// <summary>
        /// Shared instance used by the buffered streams when no manager is given.
        /// </summary>
        public static readonly PooledBufferManager Default = new PooledBufferManager("Default");

        /// <summary>
        /// Buffer sizes in bytes for the small and normal pools.
        /// </summary>
        public const int SmallBufferSize = 256;
        public const int NormalBufferSize = 4096;

        private readonly BufferPool m_smallPool;
        private readonly BufferPool m_normalPool;

        /// <summary>
        /// Initializes a new instance of the <see cref="PooledBufferManager"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        public PooledBufferManager(string name)
        {
            Name = name;

            // Both pools carry the manager's name and differ only in buffer size.
            m_smallPool = new BufferPool(name, SmallBufferSize);
            m_normalPool = new BufferPool(name, NormalBufferSize);
        }

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; }

        /// <summary>
        /// Gets or sets a value indicating whether [capture allocation stack].
        /// </summary>
        /// <value>
        /// <c>true</c> if [capture allocation stack]; otherwise, <c>false</c>.
        /// </value>
        public bool CaptureAllocationStack { get; set; }

        /// <summary>
        /// Gets the small buffer.
        /// </summary>
        /// <value>
        /// The small buffer.
        /// </value>
        public PooledBuffer GetSmallBuffer()
        {
            var buffer = m_smallPool.GetBuffer();

            // A leak detector holding the caller's stack is attached only while
            // CaptureAllocationStack is on.
            if (CaptureAllocationStack)
                buffer.SetAllocationStack();

            return buffer;
        }

        /// <summary>
        /// Gets the buffer.
        /// </summary>
        /// <value>
        /// The buffer.
        /// </value>
        public PooledBuffer GetBuffer()
        {
            // Takes a buffer from the normal pool, which is what the buffered streams use.
            var buffer = m_normalPool.GetBuffer();

            if (CaptureAllocationStack)
                buffer.SetAllocationStack();

            return buffer;
        }

        /// <summary>
        /// Creates the stream.
        /// </summary>
        /// <param name="expectedLength">Expected length of contained data. Pass zero if you don't know the length.</param>
        public PooledMemoryStream CreateStream(int expectedLength = 0)
            => PooledMemoryStream.Create(this, expectedLength);

        [DebugMethod]
        [UserCommand("Memory buffer pool")]
        void PooledBufferManager_ClearBuffers()
        {
            // Drops every idle buffer from both pools; buffers currently held elsewhere still go
            // back to their pool when released.
            m_smallPool.Clear();
            m_normalPool.Clear();

            // Collect, wait for finalizers, collect again: the first pass finds unreachable
            // objects, the wait lets their finalizers run, and the second pass reclaims what those
            // finalizers left unreachable.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }

        [DebugMethod]
        [UserCommand("Memory buffer pool")]
        string PooledBufferManager_PrintStatus()
        {
            var sb = new StringBuilder();

            static void AppendBufferPoolStatus(BufferPool bufferPool, StringBuilder builder)
            {
                // The count is read once so the printed count and size agree.
                var count = bufferPool.AvailableCount;
                builder.AppendLine("Count: {0}", count);
                // The count is widened to long before multiplying so a large pool cannot overflow
                // int; 1,000 idle normal buffers give 4,096,000 bytes.
                builder.AppendLine("Size:  {0}", ((long)count * bufferPool.BufferSize).FormatFileSize());
                builder.AppendLine("Total Allocated={0:N0} Requested={1:N0} Returned={2:N0}", bufferPool.TotalAllocated, bufferPool.TotalRequested, bufferPool.TotalReturned);
            }

            sb.AppendLine("=======================================================================");
            sb.AppendLine("AppDomain: {0}", Logger.AppDomainName);
            sb.AppendLine("BufferManager: {0}", Name);
            sb.AppendLine("-----------------------------------------------------------------------");
            sb.AppendLine("[Small BufferPool]");
            sb.AppendLine();
            AppendBufferPoolStatus(m_smallPool, sb);
            sb.AppendLine();
            sb.AppendLine("-----------------------------------------------------------------------");
            sb.AppendLine("[Normal BufferPool]");
            sb.AppendLine();
            AppendBufferPoolStatus(m_normalPool, sb);
            sb.AppendLine();

            sb.AppendLine("=======================================================================");

            return sb.ToString();
        }

        [DebugMethod]
        [UserCommand("Memory buffer pool")]
        string PooledBufferManager_AllocationStrackTraceEnable()
        {
            // Affects buffers handed out from now on; buffers already out keep whatever detector
            // they had.
            CaptureAllocationStack = true;
            return "Allocation stack trace activated";
        }

        [DebugMethod]
        [UserCommand("Memory buffer pool")]
        string PooledBufferManager_AllocationStrackTraceDisable()
        {
            CaptureAllocationStack = false;
            return "Allocation stack trace deactivated";
        }
    }

    /// <summary>Based on a set of reusable chunks of bytes.</summary>
    internal sealed class BufferPool
    {
        #region Member variables

        /// <summary>
        /// The size of a buffer in this manager.
        /// </summary>
        private readonly int m_bufferSize;

        /// <summary>Reusable buffers</summary>
        private readonly ConcurrentStack<PooledBuffer> m_buffers;

        /// <summary>
        /// Currently allocated buffer count.
        /// </summary>
        private long m_allocated;

        /// <summary>
        /// Counts buffers pushed back onto the stack.
        /// </summary>
        private long m_returnedCount;
        /// <summary>
        /// Counts every GetBuffer call, whether it is served from the stack or by a new array.
        /// </summary>
        private long m_totalRequestedCount;

        #endregion

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; }

        /// <summary>
        /// Gets the size of the buffer.
        /// </summary>
        /// <value>
        /// The size of the buffer.
        /// </value>
        public int BufferSize { get { return m_bufferSize; } }

        /// <summary>
        /// Gets the available count.
        /// </summary>
        /// <value>
        /// The available count.
        /// </value>
        public int AvailableCount { get { return m_buffers.Count; } }

        /// <summary>
        /// Gets the total requested.
        /// </summary>
        /// <value>
        /// The total requested.
        /// </value>
        public long TotalRequested { get { return m_totalRequestedCount; } }

        /// <summary>
        /// Gets the total returned.
        /// </summary>
        /// <value>
        /// The total returned.
        /// </value>
        public long TotalReturned { get { return m_returnedCount; } }

        /// <summary>
        /// Gets the total allocated.
        /// </summary>
        /// <value>
        /// The total allocated.
        /// </value>
        public long TotalAllocated { get { return m_allocated; } }

        public BufferPool(string name, int bufferSize)
        {
            Name = name;
            m_bufferSize = bufferSize;

            m_buffers = new ConcurrentStack<PooledBuffer>();
        }

        /// <summary>
        /// Gets a buffer from the manager.
        /// </summary>
        /// <returns>A valid buffer.</returns>
        public PooledBuffer GetBuffer()
        {
            // Every request is counted first, so TotalRequested minus TotalAllocated gives the
            // requests served by reuse; 10 requests with 3 new arrays mean 7 reuses.
            Interlocked.Increment(ref m_totalRequestedCount);
            if (m_buffers.TryPop(out var buffer))
            {
                // A reused buffer is wrapped in a fresh instance with a count of one.
                return buffer.Clone();
            }

            // Counts arrays created over the pool's lifetime; nothing decrements it, including
            // Clear.
            Interlocked.Increment(ref m_allocated);

            return new PooledBuffer(this, new ArraySegment<byte>(new byte[m_bufferSize]));
        }

        internal void ReleaseBuffer(PooledBuffer buffer)
        {
            // The leak detector is detached first, so an idle pooled buffer is never reported as
            // leaked.
            buffer.PrepareForPooling();
            Interlocked.Increment(ref m_returnedCount);

            m_buffers.Push(buffer);
        }

        internal void Clear()
        {
            // Idle buffers are left to the garbage collector, and the counters stay as they are.
            m_buffers.Clear();
        }
    }
}
