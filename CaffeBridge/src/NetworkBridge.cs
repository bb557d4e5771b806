/*
 * Owns a native Network pointer behind the INetwork interface and hands out BlobBridge wrappers
 * for its blobs, creating each one once and caching it. The static constructor registers the
 * native library before any instance exists. Dispose drops the cached wrappers and then destroys
 * the network, while the finalizer only destroys the network.
 */
using System;
using System.Windows;
using DeepLearningInterop;

namespace CaffeBridge
{
    /**
    * @brief Bridge class for NetBridge to work with Caffe
    */
    public class NetworkBridge : IDisposable, DeepLearningInterop.INetwork
    {
        unsafe private Network* m_pNetwork;
        /// <summary>
        /// These arrays cache interface wrappers, and cleanup sets all three to null.
        /// </summary>
        DeepLearningInterop.IBlob[] m_InputBlobs;
        DeepLearningInterop.IBlob[] m_OutputBlobs;
        DeepLearningInterop.IBlob[] m_Blobs;

        /// <summary>
        /// Each plain suffix is paired with a variant that ends in an extra "e".
        /// </summary>
        public static string WeightsExtension = ".caffemodel";
        public static string WeightsExtensionEncrypted = ".caffemodele";
        public static string MeanImageExtension = ".mean";
        public static string MeanImageExtensionEncrypted = ".meane";
        public static string PrototxtExtension = ".prototxt";
        public static string PrototxtExtensionEncrypted = ".prototxte";

        /// <summary>
        /// The runtime runs this once, before the first use of the type, so registration happens
        /// before any network call.
        /// </summary>
        static NetworkBridge()
        {
            unsafe
            {
                NetworkProxy.DLLRegister();
            }
        }

        /**
        * @brief releases the cached blobs and the network
        */
        void cleanup()
        {
            m_InputBlobs = null;
            m_OutputBlobs = null;
            m_Blobs = null;

            // The cache is cleared first, then the native network is freed.
            destroy();
        }

        /**
        * @brief deallocate unmanaged resources for the network
        */
        void destroy()
        {
            unsafe
            {
                // The pointer is nulled after freeing, so a second call finds null and does
                // nothing.
                Network* ptr = m_pNetwork;
                if (ptr != null)
                    NetworkProxy.Destroy(ptr);
                m_pNetwork = null;
            }
        }

        unsafe DeepLearningInterop.IBlob GetCachedBlob(int blob_index)
        {
            // Valid indexes run from 0 up to blob_size minus one. For example, with a blob_size of
            // 3, index 3 returns null. Index 1 builds a wrapper on its first call and returns that
            // same object on later calls.
            if (blob_index >= 0 && blob_index < NetworkProxy.blob_size(m_pNetwork))
            {
                // cache the results if they aren't already cached
                if (m_Blobs == null)
                    m_Blobs = new DeepLearningInterop.IBlob[NetworkProxy.blob_size(m_pNetwork)];

                if (m_Blobs[blob_index] == null)
                    m_Blobs[blob_index] = new BlobBridge(m_pNetwork, blob_index);

                return m_Blobs[blob_index];
            }
            return null;
        }

        #region IDisposable Members

        /// <summary>
        /// The destroy logic
        /// </summary>
        /// <param name="disposing"></param>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            // The finalizer path frees only the native pointer and does not touch managed fields.
            if (disposing)
            {
                cleanup();
            }
            else
            {
                // For finalizers
                destroy();
            }
        }

        /// <summary>
        /// Finalizer
        /// </summary>
        ~NetworkBridge()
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
