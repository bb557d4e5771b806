using System;

namespace CaffeBridge
{
    /**
    * @brief Wraps the data and diff blobs.
    */
    public class BlobBridge : IDisposable, DeepLearningInterop.IBlob
    {
        // the pointer of the blob 
        unsafe private BlobProxy* m_pBlob;

        // public constructor
        unsafe public BlobBridge(Network* network, int blob_index, int layer_index)
        {
            // Allocates a native blob tied to the given network; the network must outlive this
            // wrapper, since the blob reads from it.
            m_pBlob = BlobProxy.Create(network, blob_index, layer_index);
        }

        unsafe public BlobBridge(Network* network, int blob_index)
        {
            m_pBlob = BlobProxy.Create(network, blob_index);
        }

        // private destroyer
        void cleanup()
        {
            unsafe
            {
                // Copies the pointer and clears the field afterwards so a second call, from
                // Dispose then the finalizer, never destroys the same blob twice.
                BlobProxy* ptr = m_pBlob;
                if (ptr != null)
                    BlobProxy.Destroy(ptr);
                m_pBlob = null;
            }
        }

        // Returns the number of elements in the Blob
        virtual public int Count
        {
            get
            {
                unsafe
                {
                    // Every accessor passes the raw pointer through; after disposal it is null and
                    // the native call receives null.
                    return BlobProxy.count(m_pBlob);
                }
            }
        }


        // Returns the number of elements from a specific dimension
        virtual public int CountFromDim(int c)
        {
            unsafe
            {
                return BlobProxy.count(m_pBlob, c);
            }
        }

        // Computes the offset 
        virtual public int Offset(int number, int channel, int h, int w)
        {
            unsafe
            {
                return BlobProxy.offset(m_pBlob, number, channel, h, w);
            }
        }

        unsafe public bool IsLayer { get { return BlobProxy.IsLayer(m_pBlob); } }
        unsafe public bool IsValid { get { return BlobProxy.IsValid(m_pBlob); } }

        /// <summary>
        /// Exposes the raw pointer without transferring ownership; callers must not destroy it or
        /// use it after this wrapper is disposed.
        /// </summary>
        unsafe public BlobProxy* Blob() { return m_pBlob; }

        #region IDisposable Members

        /// <summary>
        /// The destroy logic
        /// </summary>
        /// <param name="disposing"></param>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            // Both paths release the blob because it holds no managed references that could
            // already be finalized.
            if (disposing)
            {
                cleanup();
            }
            else
            {
                // For finalizers
                cleanup();
            }
        }

        /// <summary>
        /// Finalizer
        /// </summary>
        ~BlobBridge()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // prevents finalizer from running
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable Members
    }
}
