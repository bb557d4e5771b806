using System;
using System.Net;



namespace Lantedor.Memory
{
    /// <summary>
    /// Classes representing common data structures
    /// </summary>
    public enum CommonDataKind
    {
        /// <summary>
        /// Description for eBuffer.
        /// </summary>
        AnonymousBuffer,

        /// <summary>
        /// Description for e1394MacPayload.
        /// </summary>
        L1394MacPayload,

        /// <summary>
        /// Description for eEthernetPayload.
        /// </summary>
        EthernetPayload,

        /// <summary>
        /// Description for eVertxPayload.
        /// </summary>
        VertxPayload,

        /// <summary>
        /// Description for eMedia.
        /// </summary>
        MediaSample
    }

    /// <summary>
    /// The base class of all reference counted byte collection.
    /// </summary>
    public abstract class IBuffer : Lantedor.ITimedData, Lantedor.IReferencableData, Lantedor.ICommonData
    {
        /// <summary>
        /// A sanity check on the max size of an IBuffer (50 Mb).
        /// </summary>
        public static readonly int MaximumBufferSize = 50 * 1024 * 1024; //50Mb

        #region Implementation of ICommonData

        /// <summary>
        /// Gets the common data kind.
        /// </summary>
        /// <value>The kind.</value>
        public virtual CommonDataKind Kind
        {
            get
            {
                return CommonDataKind.AnonymousBuffer;
            }
        }


        #endregion

        #region Methods that need to be overriden

        /// <summary>
        /// Adds a reference to the buffer.
        /// </summary>
        public abstract void AddRef();

        /// <summary>
        /// Releases a reference to the buffer
        /// </summary>
        public abstract void Release();

        /// <summary>
        /// Gets the allocated size of the buffer
        /// </summary>
        /// <value>Total memory size of the buffer</value>
        public abstract int AllocatedSize { get; }

        /// <summary>
        /// Gets or sets the bytes array of the buffer
        /// </summary>
        /// <value>The data.</value>
        public abstract byte[] Data { get; set; }

        /// <summary>
        /// The data offset, in bytes, in the internal the data array
        /// </summary>
        /// <value>The data offset</value>
        public virtual int DataOffset { get; set; }

        /// <summary>
        /// The useful data size, in bytes, of the buffer
        /// </summary>
        /// <value>The size of the useful data in the buffer</value>
        public abstract int DataSize { get; set; }

        /// <summary>
        /// Gets the timestamp of when the buffer was created. This value is set in the ctor and cannot be
        /// set afterwards.
        /// </summary>
        /// <value>The frame time.</value>
        public abstract DateTime FrameTime { get; set; }

        /// <summary>
        /// Gets the last used timestamp.
        /// </summary>
        /// <value>The last used.</value>
        public abstract DateTime LastUsed { get; set; }

        /// <summary>
        /// Gets or sets the owner.
        /// </summary>
        /// <value>The owner.</value>
        public abstract string Owner { get; set; }

        /// <summary>
        /// Gets or sets the receive from.
        /// </summary>
        /// <value>The received from end point.</value>
        public abstract EndPoint ReceivedFrom { get; set; }

        /// <summary>
        /// Gets the internal reference count of the buffer. This number 
        /// shouldn't never to be above 1 when all behavior is obsverved.
        /// </summary>
        /// <value>The reference count.</value>
        public abstract int ReferenceCount { get; }

        /// <summary>
        /// Gets a unique id of the buffer
        /// </summary>
        /// <value>The unique id</value>
        public abstract long UniqueId { get; }

        #endregion

        #region Methods that can be overriden


        /// <summary>
        /// Gets or sets the sessionID for the msg received from SessionMessageListener
        /// </summary>
        public int SessionId { get; set; }
        
        /// <summary>
        /// The array indexer of this buffer. 
        /// </summary>
        /// <remarks>
        /// Avoids array length validations if buffer <see cref="IsReadOnly"/>.
        /// <para>If buffer is <b>not</b> <see cref="IsReadOnly"/>, the method will do array length validation.</para>
        /// </remarks>
        /// <param name="index">The index in the buffer</param>
        /// <returns>Element at index</returns>
        /// <exception cref="System.IndexOutOfRangeException">Raised if the index is greater than the size of the buffer</exception>
        /// <exception cref="System.InvalidOperationException">Raised if this buffer is read only</exception>
        public virtual byte this[int index]
        {
            get
            {
                if (index >= DataSize)
                {
                    throw new IndexOutOfRangeException(
                        string.Format(
                        "The index {0} is larger or equal to the size of this buffer {1}.",
                        index,
                        DataSize));
                }
                return Data[this.DataOffset + index];
            }
            set
            {
                if (IsReadOnly)
                {
                    throw new InvalidOperationException("This buffer is read only.");
                }

                if (index >= DataSize)
                {
                    throw new IndexOutOfRangeException(
                        string.Format(
                        "The index {0} is larger or equal to the size of this buffer {1}.",
                        index,
                        DataSize));
                }
                Data[this.DataOffset + index] = value;
            }
        }

        /// <summary>
        /// Indicates whether this buffer is read-only.
        /// </summary>
        /// <value>True if indexer setter will throw exception.</value>
        public virtual bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        #endregion

        #region Implementing ITimedData members

        DateTime ITimedData.Timestamp
        {
            get
            {
                return FrameTime;
            }

            set
            {
                FrameTime = value;
            }
        }

        #endregion

        internal protected virtual void UnZombize()
        {
        }
    }
}
