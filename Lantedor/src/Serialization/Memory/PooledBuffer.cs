/*
 * Wraps a byte array segment with a reference count so the segment can go back to a BufferPool for
 * reuse once every holder has called Release. Pool-created buffers start at a count of one. AddRef
 * and Release change the count with compare-and-swap loops, and the release that brings it to zero
 * calls FinalRelease, which returns the buffer to its pool or, for a slice, releases the outer
 * buffer. Buffers built directly from a byte array have no pool and ignore AddRef and Release. The
 * internal copy, read and write helpers take offsets relative to the segment, and an optional
 * finalizer-based detector logs the allocation stack of a buffer dropped without being returned.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Lantedor.Diagnostics.Logging;

// Ignore Spelling: dst

namespace Lantedor.Serialization.Memory
{
    /// <summary>
    /// Represents a chunk of bytes that might be reused.
    /// You should follow the explicit multithreaded pattern, that is, use 'AddRef' before passing the buffer to another thread. The implementation doesn't use the 'Interlocked' class.
    /// This is the inverse of the finalizer pattern, which requires you to explicitly tell you don't need a resource anymore.
    /// </summary>
    public class PooledBuffer
    {
        private static readonly ILogger Logger = GlobalLogManager.GetClassLogger(typeof(PooledBuffer));

        #region Member variables

        /// <summary>
        /// Set only while the manager captures allocation stacks; cleared when the buffer goes back
        /// to the pool.
        /// </summary>
        private PooledBufferLeakDetector m_leakDetector;
        /// <summary>
        /// Null for buffers built from a plain byte array, which turns AddRef and Release into
        /// immediate returns.
        /// </summary>
        private readonly BufferPool m_bufferPool;
        /// <summary>
        /// Number of live holders; 0 means released, or a buffer that never came from a pool.
        /// </summary>
        private int m_refCount;
        /// <summary>
        /// The window of the underlying array this buffer exposes; every offset passed to the
        /// helpers is added to its Offset.
        /// </summary>
        private ArraySegment<byte> m_segment;

        #endregion

        /// <summary>
        /// Gets the size (in bytes) of the segment.
        /// </summary>
        /// <value>
        /// The size (in bytes) of the segment.
        /// </value>
        public int Size { get { return m_segment.Count; } }

        /// <summary>
        /// Gets a value indicating whether this instance is released.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is released; otherwise, <c>false</c>.
        /// </value>
        public bool IsReleased { get { return Volatile.Read(ref m_refCount) == 0; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="PooledBuffer"/> class.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        public PooledBuffer(byte[] buffer)
            : this(buffer, 0, buffer.Length)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PooledBuffer"/> class.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="count">The count.</param>
        public PooledBuffer(byte[] buffer, int offset, int count)
        {
            // Not tied to any pool, and the count starts at 0, so IsReleased reports true for such
            // buffers from the start.
            m_segment = new ArraySegment<byte>(buffer, offset, count);
            m_refCount = 0;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PooledBuffer"/> class.
        /// </summary>
        /// <param name="bufferPool">The buffer pool.</param>
        /// <param name="segment">The segment.</param>
        internal PooledBuffer(BufferPool bufferPool, ArraySegment<byte> segment)
        {
            // Pool-created buffers start with one reference, held by whoever received the buffer.
            m_bufferPool = bufferPool;
            m_segment = segment;
            m_refCount = 1;
        }

        /// <summary>
        /// Allows another thread to access the buffer.
        /// </summary>
        public void AddRef()
        {
            // This would throw null, if instead of creating a buffer directly we created it from the new slicing.
            // Instead, it should create a buffer wrapper over this one.
            if (m_bufferPool == null)
                return;

            // Compare-and-swap loop: reads the count, refuses to revive a released buffer, and
            // retries if another thread changed the count in between.
            int value, comparand;
            do
            {
                value = Volatile.Read(ref m_refCount);
                if (value == 0)
                {
                    // Logs the current stack before throwing so the misuse can be traced to its
                    // caller.
                    Logger.TraceWarning(new TraceEntry("Buffer is already released.").SetDetailedMessage(new StackTrace(true).ToString()));
                    throw new InvalidOperationException("Buffer is already released.");
                }

                comparand = value;
                ++value;
            } while (Interlocked.CompareExchange(ref m_refCount, value, comparand) != comparand);
        }

        /// <summary>
        /// When it is no more accessed by the thread that created it, decrease the reference.
        /// </summary>
        public void Release()
        {
            // This would throw null, if instead of creating a buffer directly we created it from the new slicing.
            // Instead, it should create a buffer wrapper over this one.
            if (m_bufferPool == null)
                return;

            // Same loop as AddRef but decrementing: a count of 2 becomes 1 and nothing else
            // happens, while 1 becomes 0 and triggers FinalRelease.
            int value, comparand;
            do
            {
                value = Volatile.Read(ref m_refCount);
                if (value == 0)
                {
                    Logger.TraceWarning(new TraceEntry("Buffer is already released.").SetDetailedMessage(new StackTrace(true).ToString()));
                    throw new InvalidOperationException("Buffer is already released.");
                }

                comparand = value;
                --value;
            } while (Interlocked.CompareExchange(ref m_refCount, value, comparand) != comparand);

            // comparand holds the value before the successful decrement, so 1 means this call
            // dropped the last reference, and only one caller can observe that.
            if (comparand == 1)
                FinalRelease();
        }

        /// <summary>Called when the buffer is released to do cleanup</summary>
        protected virtual void FinalRelease()
        {
            // Hands this instance back to its pool, which detaches the leak detector and pushes it
            // for reuse.
            m_bufferPool.ReleaseBuffer(this);
        }

        internal PooledBuffer Clone()
        {
            // BufferPool.GetBuffer hands out this fresh wrapper instead of the pooled instance.
            // The new holder gets a count of one, while anyone still holding the old instance sees
            // zero and gets an exception from AddRef or Release.
            return new PooledBuffer(m_bufferPool, m_segment);
        }

        /// <summary>Copies up to 'count' bytes from this buffer to the specified buffer.</summary>
        /// <param name="srcOffset">Where the bytes will be read from this buffer.</param>
        /// <param name="buffer">Buffer where the bytes will be written.</param>
        /// <param name="offset">Offset where the bytes will be written in the destination buffer.</param>
        /// <param name="count">The number of bytes to transfer.</param>
        internal int CopyTo(int srcOffset, byte[] buffer, int offset, int count)
        {
            // Protect against SetSizes and copy the volatile variables.
            var segment = m_segment;

            // Copies at most the bytes left after srcOffset; with a 4096-byte segment, srcOffset
            // 4000 and count 200, n is 96 and 96 is returned.
            int n = Math.Min(count, segment.Count - srcOffset);
            // Adding segment.Offset turns the relative offset into an index in the shared array.
            Buffer.BlockCopy(segment.Array, segment.Offset + srcOffset, buffer, offset, n);
            return n;
        }

        internal byte GetByte(int offset)
        {
            // Protect against SetSizes and copy the volatile variables.
            var segment = m_segment;
            // The offset is relative to the segment start, so windows over the same array each
            // read from their own position.
            return segment.Array[segment.Offset + offset];
        }

        /// <summary>Copies up to 'count' bytes from the specified buffer to this buffer.</summary>
        /// <param name="dstOffset">Where the bytes will be written.</param>
        /// <param name="srcBuffer">Buffer where the bytes will be copied from.</param>
        /// <param name="srcOffset">Where the bytes will be read from in the source buffer.</param>
        /// <param name="count">The number of bytes to transfer.</param>
        internal int CopyFrom(int dstOffset, byte[] srcBuffer, int srcOffset, int count)
        {
            // Protect against SetSizes and copy the volatile variables.
            var segment = m_segment;

            // Clamps the copy to the space left after dstOffset and returns how many bytes were
            // actually copied.
            int n = Math.Min(count, segment.Count - dstOffset);
            Buffer.BlockCopy(srcBuffer, srcOffset, segment.Array, segment.Offset + dstOffset, n);
            return n;
        }

        internal void WriteTo(System.IO.Stream destination, int offsetIntoBuffer, int count)
        {
            if (offsetIntoBuffer < 0)
                throw new ArgumentOutOfRangeException(nameof(offsetIntoBuffer), "offset must be >= 0");

            if (count < 0)
                throw new ArgumentOutOfRangeException(nameof(count), "count must be >= 0");

            // Protect against SetSizes and copy the volatile variables.
            var segment = m_segment;

            // Rejects ranges that run past the segment end; with Count 4096, offset 4000 and count
            // 200 it throws, because only 96 bytes remain.
            if (segment.Count - offsetIntoBuffer < count)
                throw new ArgumentException("Invalid offset or count");

            destination.Write(segment.Array, segment.Offset + offsetIntoBuffer, count);
        }

        internal System.Threading.Tasks.Task WriteToAsync(System.IO.Stream destination, int offsetIntoBuffer, int count, CancellationToken ct = default(CancellationToken))
        {
            if (offsetIntoBuffer < 0)
                throw new ArgumentOutOfRangeException(nameof(offsetIntoBuffer), "offset must be >= 0");

            if (count < 0)
                throw new ArgumentOutOfRangeException(nameof(count), "count must be >= 0");

            // Protect against SetSizes and copy the volatile variables.
            var segment = m_segment;

            if (segment.Count - offsetIntoBuffer < count)
                throw new ArgumentException("Invalid offset or count");

            return destination.WriteAsync(segment.Array, segment.Offset + offsetIntoBuffer, count, ct);
        }

        internal int ReadFrom(System.IO.Stream input, int offsetIntoBuffer, int count)
        {
            if (offsetIntoBuffer < 0)
                throw new ArgumentOutOfRangeException(nameof(offsetIntoBuffer), "offset must be >= 0");

            if (count < 0)
                throw new ArgumentOutOfRangeException(nameof(count), "count must be >= 0");

            // Protect against SetSizes and copy the volatile variables.
            var segment = m_segment;

            if (segment.Count - offsetIntoBuffer < count)
                throw new ArgumentException("Invalid offset or count");

            // Returns what the stream actually read, which can be fewer than count and is 0 at the
            // end of the input.
            return input.Read(segment.Array, segment.Offset + offsetIntoBuffer, count);
        }

        internal System.Threading.Tasks.Task<int> ReadFromAsync(System.IO.Stream input, int offsetIntoBuffer, int count, CancellationToken ct)
        {
            if (offsetIntoBuffer < 0)
                throw new ArgumentOutOfRangeException(nameof(offsetIntoBuffer), "offset must be >= 0");

            if (count < 0)
                throw new ArgumentOutOfRangeException(nameof(count), "count must be >= 0");

            // Protect against SetSizes and copy the volatile variables.
            var segment = m_segment;

            if (segment.Count - offsetIntoBuffer < count)
                throw new ArgumentException("Invalid offset or count");

            // The task's result is likewise the byte count read, 0 at the end of the input.
            return input.ReadAsync(segment.Array, segment.Offset + offsetIntoBuffer, count, ct);
        }

        /// <summary>Sets the specified byte.</summary>
        /// <param name="offset">The offset.</param>
        /// <param name="value">The byte.</param>
        internal void SetByte(int offset, byte value)
        {
            // Protect against SetSizes and copy the volatile variables.
            var segment = m_segment;
            segment.Array[segment.Offset + offset] = value;
        }

        /// <summary>
        /// Sets the allocation stack.
        /// </summary>
        internal void SetAllocationStack()
        {
            // Skips two frames, this method and the manager method that called it, so the recorded
            // stack starts at the code that asked for the buffer.
            m_leakDetector = new PooledBufferLeakDetector(new StackTrace(2, true).ToString());
        }

        /// <summary>
        /// Pre-releases the buffer for pooling.
        /// </summary>
        internal void PrepareForPooling()
        {
            // Disposing the detector suppresses its finalizer, so a buffer that comes back to the
            // pool never triggers the leak warning.
            if (m_leakDetector != null)
            {
                m_leakDetector.Dispose();
                m_leakDetector = null;
            }
        }

        /// <summary>
        /// Clears the buffer.
        /// </summary>
        /// <param name="offset">The offset where to start clear the buffer.</param>
        public void Clear(int offset = 0)
        {
            var segment = m_segment;
            // Zeroes from offset to the end of the segment; the default 0 clears all of it.
            Array.Clear(segment.Array, segment.Offset + offset, segment.Count - offset);
        }

        /// <summary>
        /// Creates a window over this buffer.
        /// </summary>
        /// <param name="offset">The start offset inside this buffer to create the window on.</param>
        /// <param name="count">The number of bytes of the window..</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// offset - Offset must be positive
        /// or
        /// count - Count must be positive
        /// or
        /// count - Count must be less or equal than the outer buffer's count
        /// </exception>
        public PooledBuffer CreateSlice(int offset, int count)
        {
            // offset is checked for sign, and count is compared with the space left after offset.
            if (offset < 0)
                throw new ArgumentOutOfRangeException(nameof(offset), "Offset must be positive");
            if (count < 0)
                throw new ArgumentOutOfRangeException(nameof(count), "Count must be positive");
            if (count > m_segment.Count - offset)
                throw new ArgumentOutOfRangeException(nameof(count), "Count must be less or equal than the outer buffer's count");

            // A slice covering this buffer's own range returns this instance with an extra
            // reference instead of a window.
            if (offset == 0 && count == m_segment.Count)
            {
                AddRef();
                return this;
            }

            // Any other range gets a window that keeps its own reference on this buffer until the
            // window is released.
            return new PooledBufferWindow(this, offset, count);
        }

        /// <summary>
        /// Wrapper logging an eventual leaking detection that would happen at destruction.
        /// </summary>
        private class PooledBufferLeakDetector
        {
            private readonly string m_allocationStack;

            /// <summary>
            /// Initializes a new instance of the <see cref="PooledBufferLeakDetector" /> class.
            /// </summary>
            /// <param name="allocationStack">The allocation stack.</param>
            public PooledBufferLeakDetector(string allocationStack)
            {
                m_allocationStack = allocationStack;
            }

            /// <summary>
            /// Finalizes an instance of the <see cref="PooledBufferLeakDetector" /> class.
            /// </summary>
            ~PooledBufferLeakDetector()
            {
                // During process shutdown or domain unload, finalizers also run for objects still
                // in use, so no leak is reported then.
                if (Environment.HasShutdownStarted || AppDomain.CurrentDomain.IsFinalizingForUnload())
                    return;

                // Reached only when the finalizer was not suppressed, that is, when the buffer
                // became unreachable without going back to its pool.
                Logger.Warning?.Trace(new TraceEntry("A PooledBuffer have not been released!").SetDetailedMessage(m_allocationStack));
            }

            /// <summary>
            /// Prevents the finalizer to be called.
            /// </summary>
            public void Dispose()
            {
                // Called from PrepareForPooling when the buffer is returned.
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Represents a segment in memory that is counted as pooled buffer.
        /// </summary>
        private sealed class PooledBufferWindow : PooledBuffer
        {
            /// <summary>
            /// The buffer this window views; one reference on it is held for the window's lifetime.
            /// </summary>
            private readonly PooledBuffer m_outerBuffer;

            /// <summary>
            /// Initializes a new instance of the <see cref="PooledBufferWindow" /> class.
            /// </summary>
            /// <param name="outerBuffer">The outer buffer whose reference will be increased.</param>
            /// <param name="bufferOffset">The start offset in the current buffer where this session starts.</param>
            /// <param name="count">The number of bytes for the window.</param>
            public PooledBufferWindow(PooledBuffer outerBuffer, int bufferOffset, int count)
                : base(outerBuffer.m_bufferPool, new ArraySegment<byte>(outerBuffer.m_segment.Array, outerBuffer.m_segment.Offset + bufferOffset, count))
            {
                // The window's own count starts at one through the base constructor, and one
                // reference is added to the outer buffer, so the array stays out of the pool while
                // either is in use.
                m_outerBuffer = outerBuffer;
                outerBuffer.AddRef();
            }

            /// <summary>Called when the buffer is released to do cleanup</summary>
            protected override void FinalRelease()
            {
                // When the window's last reference goes, the outer buffer is released instead of
                // the window being pooled; the outer buffer returns to its pool only once its own
                // count also reaches zero.
                m_outerBuffer.Release();
            }
        }
    }
}
