/*
 * Presents a pooled SocketAsyncEventArgs as an IBuffer, so a socket operation's array can be
 * passed along like any other buffer without copying. The buffer, offset and transferred length
 * are read straight from the SocketAsyncEventArgs, and the setters refuse or ignore writes because
 * those values belong to the socket operation. A lock-guarded reference count finds the last
 * holder, and Release then hands the object to its ISocketAsyncEventArgsBufferPool through
 * ReturnBuffer. Dispose disposes the wrapped SocketAsyncEventArgs and clears the property, so the
 * object must not be used afterward.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Lantedor.Memory
{
    /// <summary>
    /// Adapter to use <see cref="SocketAsyncEventArgs"/> as a buffer.  The <see cref="SocketAsyncEventArgs"/> object is pooled, hence holds a
    /// buffer that is re-used over and over.  The responsability to return the buffer to the pool is thus hold by the bufferpool that allocated the buffer.
    /// </summary>
    public class SocketAsyncEventArgsBuffer : IBuffer
    {
        /// <summary>
        /// The pool that receives this object through ReturnBuffer when the last reference is
        /// released; when it is null, nothing is returned.
        /// </summary>
        private readonly ISocketAsyncEventArgsBufferPool m_bufferPool;
        private long m_uniqueId;
        /// <summary>
        /// Shared by all instances; Interlocked.Increment in the constructor gives each instance a
        /// distinct id starting at 1, unless SetUniqueId replaces it.
        /// </summary>
        private static long m_nextId;
        /// <summary>
        /// Guards m_internalReferenceCount only; Release calls the pool after leaving it.
        /// </summary>
        private readonly object m_lock = new object();
        private int m_internalReferenceCount;
        private bool m_isDisposed;

        /// <summary>
        /// Gets a value indicating the number of bytes in the buffer.
        /// </summary>
        /// <value>A value indicating the number of bytes in the buffer.</value>
        public override int AllocatedSize
        {
            // Length of the whole array, not SocketAsyncEventArgs.Count, so it includes bytes
            // outside this operation's window when an array is shared at an offset.
            get { return SocketAsyncEventArgs.Buffer.Length; }
        }

        /// <summary>
        /// Gets or sets the data buffer.
        /// </summary>
        /// <value>The data buffer.</value>
        public sealed override byte[] Data
        {
            // Returns the SocketAsyncEventArgs array itself, so bytes read through Data are the
            // socket's live buffer and change when the object is used for another operation.
            get { return SocketAsyncEventArgs.Buffer; }
            set { throw new System.NotSupportedException("SocketAsyncEventArgsBuffer data should never be set"); }
        }

        /// <summary>
        /// Gets or sets the external offset.
        /// </summary>
        /// <value>The external offset.</value>
        public override int DataOffset
        {
            // The start of this operation's data inside Data; readers must add it rather than
            // assume the data begins at index zero.
            get { return SocketAsyncEventArgs.Offset; }
            set { throw new System.NotSupportedException("SocketAsyncEventArgsBuffer dataOffset should never be set"); }
        }

        /// <summary>
        /// Gets or sets the data size in the buffer.
        /// </summary>
        /// <value>The data size in the buffer.</value>
        public override int DataSize
        {
            // BytesTransferred is what the last completed operation moved, so DataSize means
            // something only after a completion; assignments are silently dropped.
            get { return SocketAsyncEventArgs.BytesTransferred; }
            set { }
        }

        /// <summary>
        /// Gets or sets the frame time.
        /// </summary>
        /// <value>The frame time.</value>
        public override System.DateTime FrameTime { get; set; }

        /// <summary>
        /// Gets or sets the last used.
        /// </summary>
        /// <value>The last used.</value>
        public sealed override System.DateTime LastUsed { get; set; }

        /// <summary>
        /// Gets or sets the owner.
        /// </summary>
        /// <value>The owner.</value>
        public override string Owner { get; set; }

        /// <summary>
        /// Gets or sets the received from.
        /// </summary>
        /// <value>The received from.</value>
        public override EndPoint ReceivedFrom { get; set; }

        /// <summary>
        /// Gets the reference count.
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
        /// Gets the socket async event args referenced by the buffer.
        /// </summary>
        /// <value>The socket async event args referenced by the buffer.</value>
        public SocketAsyncEventArgs SocketAsyncEventArgs
        {
            get; private set;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is read only.
        /// </summary>
        /// <value>Value indicating that this instance is read only,</value>
        public override bool IsReadOnly
        {
            // Always true, telling consumers that Data, DataOffset and DataSize are taken from the
            // socket operation and cannot be set here.
            get { return true; }
        }

        /// <summary>
        /// Gets the unique id.
        /// </summary>
        /// <value>The unique id.</value>
        public override long UniqueId
        {
            get { return m_uniqueId; }
        }

        /// <summary>
        /// Sets the unique id.
        /// </summary>
        /// <param name="uniqueId">The unique id.</param>
        public void SetUniqueId(long uniqueId)
        {
            // Replaces the id assigned by the constructor; nothing else changes.
            m_uniqueId = uniqueId;
        }


        #region Constructors
        

        /// <summary>
        /// Initializes a new instance of the <see cref="SocketAsyncEventArgsBuffer"/> class. You are created by an <see cref="IBufferPool"/> with a buffer size attached.
        /// </summary>
        /// <param name="socketAsyncEventArgs">The socket async event.</param>
        /// <param name="bufferPool">The buffer pool.</param>
        public SocketAsyncEventArgsBuffer(SocketAsyncEventArgs socketAsyncEventArgs, ISocketAsyncEventArgsBufferPool bufferPool)
        {
            m_bufferPool = bufferPool;
            SocketAsyncEventArgs = socketAsyncEventArgs;
            // Starts at zero, so the first holder must call AddRef; until then Release finds zero
            // and does nothing.
            m_internalReferenceCount = 0;
            LastUsed = System.DateTime.UtcNow;
            m_uniqueId = Interlocked.Increment(ref m_nextId);
        }
        #endregion

        #region Destructors
        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged resources and performs other cleanup operations before the <see cref="SocketAsyncEventArgsBuffer"/> is reclaimed by garbage collection.
        /// </summary>
        ~SocketAsyncEventArgsBuffer()
        {
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        private void Dispose(bool disposing)
        {
            // Only the first call acts. With disposing false nothing is touched, since the
            // SocketAsyncEventArgs is a managed object with its own finalization.
            if (!m_isDisposed)
            {
                if (disposing)
                {
                    // Free other state (managed objects).
                    SocketAsyncEventArgs.Dispose();
                    // After this, every property that reads through SocketAsyncEventArgs throws
                    // NullReferenceException.
                    SocketAsyncEventArgs = null;
                }

                m_isDisposed = true;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Adds the reference.
        /// </summary>
        public override void AddRef()
        {
            // Taken under m_lock so it cannot interleave with Release's decrement-and-test.
            lock (m_lock)
            {
                ++m_internalReferenceCount;
            }
        }

        /// <summary>
        /// Releases this instance.
        /// </summary>
        public override void Release()
        {
            // Normal path: dropping the last reference returns the object to its pool.
            Release(true);
        }

        /// <summary>
        /// Releases this instance and possibly returns the instance to the buffer pool.
        /// </summary>
        /// <param name="returnToPool">if set to <c>true</c> the buffer will be returned to the buffer pool.</param>
        public void Release(bool returnToPool)
        {
            bool must_be_released = false;

            lock (m_lock)
            {
                // Example with a count of 2: the first Release leaves 1 and returns nothing, and
                // the second leaves 0 and returns the object. A third finds 0 and does nothing, so
                // the object is never returned twice in one cycle.
                if (m_internalReferenceCount != 0)
                {
                    --m_internalReferenceCount;
                    must_be_released = m_internalReferenceCount == 0;
                }
            }

            if (must_be_released)
            {
                // With returnToPool false or no pool, the last reference is dropped without
                // ReturnBuffer and the object stays with the caller.
                if (returnToPool && m_bufferPool != null)
                {
                    m_bufferPool.ReturnBuffer(this);
                }
                LastUsed = System.DateTime.UtcNow;
            }
        }
        #endregion

        #region Overrides

        /// <summary>
        /// Returns a <see cref="T:System.String" /> that represents the current <see cref="T:System.Object" />.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.String" /> that represents the current <see cref="T:System.Object" />.
        /// </returns>
        public override string ToString()
        {
            return string.Format("UniqueId={0} DataSize={1} RefCount={2}", UniqueId, DataSize, ReferenceCount);
        }
        #endregion
    }
}
