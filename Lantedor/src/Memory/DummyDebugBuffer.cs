/*
 * Stands in for a pooled buffer with a plain byte array. Its reference count stays at one and
 * AddRef and Release do nothing, so it is never returned to any pool and is simply collected once
 * unreferenced. The whole array counts as data from the start, and each instance takes a
 * process-wide id from a shared counter.
 */
using System;
using System.Net;
using System.Threading;

namespace Lantedor.Memory
{
    /// <summary>
    /// Simple buffer used for debugging. Reference counting operations do nothing.
    /// </summary>
    public class DummyDebugBuffer : IBuffer
    {
        /// <summary>
        /// Shared by all instances and incremented with Interlocked, so ids from concurrent
        /// constructors are distinct; the first id is 1.
        /// </summary>
        private static int s_count;
        private readonly int m_allocatedSize;
        private byte[] m_data;
        private int m_dataSize;
        private DateTime m_lastUsed;

        /// <summary>
        /// Gets the owner.
        /// </summary>
        /// <value>The owner.</value>
        public override string Owner
        {
            get { return m_owner; }
            set { m_owner = value; }
        }

        private string m_owner;
        private EndPoint m_receivedFrom;
        private DateTime m_frameTime;
        private int m_referenceCount;
        private int m_uniqueId;

        /// <summary>
        /// Gets the size of the buffer that was allocated.
        /// This does not take in account memory footprint of object and all that it references.
        /// This should not be used by memory metrics. This is only the buffer on board.
        /// </summary>
        /// <value>The size of the buffer that was allocated.</value>
        public override int AllocatedSize
        {
            get { return m_allocatedSize; }
        }

        /// <summary>
        /// Gets the buffer.
        /// </summary>
        /// <value>The buffer.</value>
        public override byte[] Data
        {
            get { return m_data; }
            set { m_data = value; }
        }

        /// <summary>
        /// Size of the buffer being used within the allocated buffer. User Controlled.
        /// <c>0</c> will force the current buffer to be set to <c>0</c>.
        /// </summary>
        public override int DataSize
        {
            get { return m_dataSize; }
            set { m_dataSize = value; }
        }

        /// <summary>
        /// Last used time of this buffer.
        /// </summary>
        public override DateTime LastUsed
        {
            get { return m_lastUsed; }
            set { m_lastUsed = value; }
        }

        /// <summary>
        /// Gets the received from.
        /// </summary>
        /// <value>The received from.</value>
        public override EndPoint ReceivedFrom
        {
            get { return m_receivedFrom; }
            set { m_receivedFrom = value; }
        }

        /// <summary>
        /// Gets the frame time.
        /// </summary>
        /// <value>The frame time.</value>
        public override DateTime FrameTime
        {
            get { return m_frameTime; }
            set { m_frameTime = value; }
        }

        /// <summary>
        /// Gets the reference count.
        /// </summary>
        /// <value>The reference count.</value>
        public override int ReferenceCount
        {
            get { return m_referenceCount; }
        }

        /// <summary>
        /// Gets the unique id.
        /// </summary>
        /// <value>The unique id.</value>
        public override long UniqueId
        {
            // Stored as an int and widened to long for the IBuffer contract.
            get { return m_uniqueId; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DummyDebugBuffer"/> class.
        /// </summary>
        /// <param name="size">The size.</param>
        public DummyDebugBuffer(int size)
        {
            m_data = new byte[size];
            m_allocatedSize = size;
            // DataSize starts equal to the full size, so a new 256-byte buffer reports 256 bytes
            // of data until a caller lowers it.
            m_dataSize = size;
            m_uniqueId = Interlocked.Increment(ref s_count);

            // Fixed at one because AddRef and Release are empty, so code that checks
            // ReferenceCount always sees exactly one holder.
            m_referenceCount = 1;
        }

        /// <summary>
        /// Adds the reference.
        /// </summary>
        public override void AddRef()
        {
        }

        /// <summary>
        /// Releases this instance.
        /// </summary>
        public override void Release()
        {
        }
    }
}
