using System;
using System.Net;

namespace Lantedor.Memory
{
    /// <summary>
    /// A reference counted memory buffer. This class can only be used along with a ReferenceCountedMemoryBufferPool.
    /// </summary>
    public class MemoryBuffer : IBuffer
    {
        #region Member(s)

        private readonly object m_lock = new object();

        // m_allocatedSize member is readonly since we return a buffer to the pool
        // with a size greater or equal to the size requested (v.g. asked for 950 bytes, got a buffer of 1KB).
        private readonly int m_allocatedSize;
        private readonly long m_id;

        private byte[] m_data;
        private int m_dataSize;
        private int m_internalReferenceCount;
        private readonly IBufferPool m_memoryBufferPool;
        private bool m_hasReturnedToPoolSinceLastUsage;
        private bool m_isTrashed;

        #endregion

        #region Implimentation of IBuffer

        /// <summary>
        /// Gets or Sets the bytes array of the buffer
        /// </summary>
        /// <value>The data.</value>
        public sealed override byte[] Data
        {
            get { return m_data; }
            set { m_data = value; }
        }

        /// <summary>
        /// Gets or sets the size of the data.
        /// </summary>
        /// <value>The size of the data.</value>
        public override int DataSize
        {
            get { return m_dataSize; }
            set { m_dataSize = value; }
        }

        /// <summary>
        /// Gets and Sets the time this frame was created
        /// </summary>
        /// <value>The frame time.</value>
        public override DateTime FrameTime { get; set; }

        /// <summary>
        /// Gets or sets the last used timestamp.
        /// </summary>
        /// <value>The last used.</value>
        public sealed override DateTime LastUsed { get; set; }

        /// <summary>
        /// Gets or sets the owner.
        /// </summary>
        /// <value>The owner.</value>
        public override string Owner { get; set; }

        /// <summary>
        /// Gets or sets the received from end point.
        /// </summary>
        /// <value>The received from.</value>
        public override EndPoint ReceivedFrom { get; set; }

        /// <summary>
        /// Gets the internal reference count of the buffer. This number 
        /// shouldn't never to be above 1 when all behavior is observed.
        /// </summary>
        /// <value>The reference count.</value>
        public override int ReferenceCount
        {
            get
            {
                lock (m_lock)
                {
                    return m_internalReferenceCount;
                }
            }
        }

        /// <summary>
        /// Gets a unique identifier generated for this buffer.
        /// </summary>
        /// <value>The unique identifier.</value>
        public override long UniqueId
        {
            get { return m_id; }
        }

        #endregion

        #region IBuffer Members

        /// <summary>
        /// Gets the allocated size of the buffer
        /// </summary>
        /// <value>The allocated size.</value>
        public override int AllocatedSize
        {
            get
            {
                return m_allocatedSize;
            }
        }

        /// <summary>
        /// Increments the internal reference count.
        /// </summary>
        public override void AddRef()
        {
            lock (m_lock)
            {
                ++m_internalReferenceCount;
            }
        }

        /// <summary>
        /// Decrements the internal reference count and add the buffer back to the 
        /// pool when the count reaches zero.
        /// </summary>
        public override void Release()
        {
            bool isBufferToBeReleased = false;
            lock (m_lock)
            {
                if (m_internalReferenceCount != 0)
                {
                    --m_internalReferenceCount;
                    isBufferToBeReleased = (m_internalReferenceCount == 0);
                    if (isBufferToBeReleased)
                    {
                        DataOffset = 0;
                        m_hasReturnedToPoolSinceLastUsage = false;
                    }
                }
            }
            if (isBufferToBeReleased)
            {
                if (m_memoryBufferPool == null || !m_memoryBufferPool.ReleaseBuffer(this))
                {
                    Trash();
                }
            }
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override String ToString()
        {
            return String.Format("UniqueId={0} DataSize={1} RefCount={2}",
                UniqueId, DataSize, ReferenceCount);
        }

        #endregion

        #region Constructor(s)

        /// <summary>
        /// Initializes a new instance of the <see cref="MemoryBuffer"/> class.
        /// Use memory buffer pool to ask for a new buffer.
        /// </summary>
        /// <param name="memoryBufferPool">The reference counted memory buffer pool.</param>
        /// <param name="id">The id of this buffer.</param>
        /// <param name="size">The size of this buffer.</param>
        public MemoryBuffer(IBufferPool memoryBufferPool, long id, int size)
        {
            m_memoryBufferPool = memoryBufferPool;
            m_id = id;
            m_internalReferenceCount = 0;
            m_data = new byte[size];
            m_allocatedSize = size;
        }

        #endregion

        #region Internal methods

        internal void AttachBufferToPool()
        {
            lock (m_lock)
            {
                m_hasReturnedToPoolSinceLastUsage = true;
            }
        }

        #endregion

        #region Implementation of IBuffer

        public void Trash()
        {
            m_isTrashed = true;
        }

        #endregion
    }
}
