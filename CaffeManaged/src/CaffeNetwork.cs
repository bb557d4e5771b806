/*
 * Managed wrapper over a native Caffe network. A constructor chooses encrypted or plain loading
 * from the file extensions and creates the network handle; Forward, Reshape and the batch-size
 * properties then forward straight to native calls. GetCachedBlob creates blob wrappers lazily and
 * caches them by network blob index in m_blobs. Blob, InputBlobs and OutputBlobs all go through
 * that cache, so they return the same CaffeBlob instance for the same index. LayerBlobs instead
 * builds new wrappers on every call and keeps no reference to them. Dispose releases the cached
 * blobs before the network handle.
 */
using System;
using System.Runtime.InteropServices;
using DeepLearningInterop;

namespace CaffeManaged
{
    public class CaffeNetwork : INetwork
    {
        #region constants

        /// <summary>
        /// Extension commonly used for Caffe weight files
        /// </summary>
        public const string WeightsExtension = ".caffemodel";

        /// <summary>
        /// Weights extension when the weights file is encrypted
        /// </summary>
        public const string WeightsExtensionEncrypted = ".caffemodele";

        /// <summary>
        /// Extension for Caffe mean image file.
        /// </summary>
        public const string MeanImageExtension = ".mean";

        /// <summary>
        /// Mean extension when the mean file is encrypted
        /// </summary>
        public const string MeanImageExtensionEncrypted = ".meane";

        /// <summary>
        /// Model extension
        /// </summary>
        public const string PrototxtExtension = ".prototxt";

        /// <summary>
        /// Model extension when the model file is encrypted
        /// </summary>
        public const string PrototxtExtensionEncrypted = PrototxtExtension + "e";

        #endregion

        #region externs

        /// <summary>
        /// Explicit LPStr marshals the three paths as ANSI strings whatever CharSet says, and U1
        /// sends encrypted as a one-byte bool.
        /// </summary>
        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeNetwork_Create", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        static extern CaffeNetworkHandle CreateNetwork([MarshalAs(UnmanagedType.LPStr)] string modelFile, [MarshalAs(UnmanagedType.LPStr)] string weightsFile,
            [MarshalAs(UnmanagedType.LPStr)] string meanFile, [MarshalAs(UnmanagedType.U1)] bool encrypted);


        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeNetwork_GetInitializationStatus", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        static extern string GetInitializationStatus(CaffeNetworkHandle pNetwork);

        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeNetwork_GetMaxBatchSize", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        static extern int GetMaxBatchSize(CaffeNetworkHandle pNetwork);

        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeNetwork_GetBatchSize", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        static extern int GetBatchSize(CaffeNetworkHandle pNetwork);

        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeNetwork_SetBatchSize", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        static extern void SetBatchSize(CaffeNetworkHandle pNetwork, int batchSize);

        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeNetwork_Forward", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        static extern void Forward(CaffeNetworkHandle pNetwork);

        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeNetwork_Reshape", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        static extern void Reshape(CaffeNetworkHandle pNetwork);

        // blob indices
        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeNetwork_GetBlobIndex", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        static extern int GetBlobIndex(CaffeNetworkHandle pNetwork, [MarshalAs(UnmanagedType.LPStr)] string name);

        /// <summary>
        /// Total number of blobs in the network; GetCachedBlob uses it to bound indices and to size
        /// the cache.
        /// </summary>
        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeNetwork_GetBlobCount", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        static extern int GetBlobCount(CaffeNetworkHandle pNetwork);

        // Layers

        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeNetwork_GetLayerIndex", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        static extern int GetLayerIndex(CaffeNetworkHandle pNetwork, [MarshalAs(UnmanagedType.LPStr)] string name);

        /// <summary>
        /// Number of blobs owned by one layer, which sizes the array LayerBlobs returns.
        /// </summary>
        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeNetwork_GetLayerBlobCount", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        static extern int GetLayerBlobCount(CaffeNetworkHandle pNetwork, int layerIndex);

        // Specials

        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeNetwork_GetInputIndicesSize", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        static extern int GetInputIndicesSize(CaffeNetworkHandle pNetwork);

        /// <summary>
        /// Maps position k among the network inputs to a network-wide blob index, which is the key
        /// into the blob cache.
        /// </summary>
        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeNetwork_GetInputBlobIndex", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        static extern int GetInputBlobIndex(CaffeNetworkHandle pNetwork, int inputIndex);

        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeNetwork_GetOutputIndicesSize", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        static extern int GetOutputIndicesSize(CaffeNetworkHandle pNetwork);

        /// <summary>
        /// Output counterpart of GetInputBlobIndex.
        /// </summary>
        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeNetwork_GetOutputBlobIndex", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        static extern int GetOutputBlobIndex(CaffeNetworkHandle pNetwork, int outputIndex);

        #endregion

        #region fields

        /// <summary>
        /// Blob wrappers indexed by network blob index, allocated on first lookup and sized to the
        /// blob count at that moment. Entries stay null until requested.
        /// </summary>
        IBlob[] m_blobs;
        /// <summary>
        /// Native network handle; null after Dispose.
        /// </summary>
        CaffeNetworkHandle m_pNetwork;
        /// <summary>
        /// Lazily built views of the cache: each element is the same object stored in m_blobs, not
        /// a separate wrapper.
        /// </summary>
        IBlob[] m_inputBlobs;
        IBlob[] m_outputBlobs;

        #endregion

        #region constructor/destructor

        /// <summary>
        /// Runs once, before the first CaffeNetwork is created, so native logging is off before any
        /// network loads.
        /// </summary>
        static CaffeNetwork()
        {
            CaffeNative.DisableLogs();
        }

        public CaffeNetwork(string modelFile, string weightsFile)
        {
            bool encrypted = false;
            // The two files must agree: .prototxte with .caffemodele loads encrypted, .prototxt
            // with .caffemodel loads plain. Any mix, such as net.prototxt with w.caffemodele, is
            // rejected before native code runs. A null path throws NullReferenceException from
            // EndsWith.
            if (modelFile.EndsWith(PrototxtExtensionEncrypted) && weightsFile.EndsWith(WeightsExtensionEncrypted))
            {
                encrypted = true;
            }
            else if (modelFile.EndsWith(PrototxtExtension) && weightsFile.EndsWith(WeightsExtension))
            {
                encrypted = false;
            }
            else
            {
                throw new DnnInitException("NetworkBridge: invalid combination of encrypted/decrypted files.");
            }
            try
            {
                // This overload has no mean file, so an empty string takes its place.
                m_pNetwork = CreateNetwork(modelFile, weightsFile, String.Empty, encrypted);
            }
            catch (SEHException)
            {
                throw new DnnInitException(CaffeNative.GetLastError()) { Source = CaffeNative.GetLastErrorSource() };
            }
            // The fields already start null; clearing them leaves the lazy getters to build the
            // blob arrays on first use.
            InputBlobs = null;
            OutputBlobs = null;
            m_blobs = null;
        }

        public CaffeNetwork(string modelFile, string weightsFile, string meanFile)
        {
            bool encrypted = false;
            // Same rule as the two-file constructor, extended to the mean file: all three files
            // encrypted (.meane) or all three plain (.mean).
            if (modelFile.EndsWith(PrototxtExtensionEncrypted) && weightsFile.EndsWith(WeightsExtensionEncrypted) && meanFile.EndsWith(MeanImageExtensionEncrypted))
            {
                encrypted = true;
            }
            else if (modelFile.EndsWith(PrototxtExtension) && weightsFile.EndsWith(WeightsExtension) && meanFile.EndsWith(MeanImageExtension))
            {
                encrypted = false;
            }
            else
            {
                throw new DnnInitException("NetworkBridge: invalid combination of modelFile '" + modelFile + "' or weightsFile '" + weightsFile + "'");
            }
            try
            {
                m_pNetwork = CreateNetwork(modelFile, weightsFile, meanFile, encrypted);
            }
            catch (SEHException)
            {
                throw new DnnInitException(CaffeNative.GetLastError()) { Source = CaffeNative.GetLastErrorSource() };
            }
        }

        public void Dispose()
        {
            // InputBlobs and OutputBlobs only refer to objects held in m_blobs, so they are simply
            // dropped; each cached wrapper is disposed once, through m_blobs. Blobs returned by
            // LayerBlobs are not tracked and are not disposed here.
            InputBlobs = null;
            OutputBlobs = null;
            if (m_blobs != null)
            {
                foreach (var blob in m_blobs)
                {
                    blob?.Dispose();
                }
            }
            m_blobs = null;
            // The network handle is released last, after every cached blob handle taken from it.
            m_pNetwork?.Dispose();
            m_pNetwork = null;
        }

        #endregion

        #region methods

        public void Forward()
        {
            try
            {
                Forward(m_pNetwork);
            }
            catch (SEHException)
            {
                throw new DnnRuntimeException(CaffeNative.GetLastError()) { Source = CaffeNative.GetLastErrorSource() };
            }
        }

        public void Reshape()
        {
            try
            {
                Reshape(m_pNetwork);
            }
            catch (SEHException)
            {
                throw new DnnRuntimeException(CaffeNative.GetLastError()) { Source = CaffeNative.GetLastErrorSource() };
            }
        }

        public IBlob[] InputBlobs
        {
            get
            {
                // Built on first read: the input count is queried, then each position is mapped to
                // a blob index and resolved through the cache. An index outside the network's blob
                // range leaves a null entry.
                if (m_inputBlobs == null)
                {
                    try
                    {
                        var numInputs = GetInputIndicesSize(m_pNetwork);
                        m_inputBlobs = new IBlob[numInputs];
                        for (int k = 0; k < numInputs; k++)
                        {
                            int blobIndex = GetInputBlobIndex(m_pNetwork, k);
                            m_inputBlobs[k] = GetCachedBlob(blobIndex);
                        }
                    }
                    catch (SEHException)
                    {
                        throw new DnnRuntimeException(CaffeNative.GetLastError()) { Source = CaffeNative.GetLastErrorSource() };
                    }
                }
                // Later reads return the same array without calling native code again.
                return m_inputBlobs;
            }
            private set
            {
                m_inputBlobs = value;
            }
        }

        public IBlob[] OutputBlobs
        {
            get
            {
                if (m_outputBlobs == null)
                {
                    try
                    {
                        var numOutputs = GetOutputIndicesSize(m_pNetwork);
                        m_outputBlobs = new IBlob[numOutputs];
                        for (int k = 0; k < numOutputs; k++)
                        {
                            int blobIndex = GetOutputBlobIndex(m_pNetwork, k);
                            // Shared with the cache, so an output blob that is also looked up by
                            // name is the same object.
                            m_outputBlobs[k] = GetCachedBlob(blobIndex);
                        }
                    }
                    catch (SEHException)
                    {
                        throw new DnnRuntimeException(CaffeNative.GetLastError()) { Source = CaffeNative.GetLastErrorSource() };
                    }
                }
                return m_outputBlobs;
            }
            private set
            {
                m_outputBlobs = value;
            }
        }

        public IBlob Blob(string name)
        {
            try
            {
                // If the name maps to an index outside 0 to blob count − 1, GetCachedBlob returns
                // null instead of throwing.
                int blobIndex = GetBlobIndex(m_pNetwork, name);
                return GetCachedBlob(blobIndex);
            }
            catch (SEHException)
            {
                throw new DnnRuntimeException(CaffeNative.GetLastError()) { Source = CaffeNative.GetLastErrorSource() };
            }
        }

        private IBlob GetCachedBlob(int blobIndex)
        {
            try
            {
                // The count is re-read on every call and checked against the index before the
                // cache is touched. Example: with 5 blobs, index 3 creates and stores a wrapper on
                // the first call and returns that same wrapper afterwards; index 5 or −1 returns
                // null.
                int numBlobs = GetBlobCount(m_pNetwork);
                if (blobIndex < 0 || blobIndex >= numBlobs)
                {
                    return null;
                }
                if (m_blobs == null)
                {
                    // The cache is sized from the count at first use only.
                    m_blobs = new IBlob[numBlobs];
                }
                if (m_blobs[blobIndex] == null)
                {
                    m_blobs[blobIndex] = new CaffeBlob(m_pNetwork, blobIndex);
                }
                return m_blobs[blobIndex];
            }
            catch (SEHException)
            {
                throw new DnnRuntimeException(CaffeNative.GetLastError()) { Source = CaffeNative.GetLastErrorSource() };
            }
        }

        public IBlob[] LayerBlobs(string layerName)
        {
            try
            {
                int layerIndex = GetLayerIndex(m_pNetwork, layerName);
                // A negative layer index yields null, not an empty array.
                if (layerIndex >= 0)
                {
                    int layerBlobCount = GetLayerBlobCount(m_pNetwork, layerIndex);
                    IBlob[] blobs = new IBlob[layerBlobCount];
                    for (int k = 0; k < layerBlobCount; k++)
                    {
                        // k is the blob's position within the layer. These wrappers are neither
                        // cached nor reached by this network's Dispose, so the caller must dispose
                        // them.
                        blobs[k] = new CaffeBlob(m_pNetwork, k, layerIndex);
                    }
                    return blobs;
                }
                return null;
            }
            catch (SEHException)
            {
                throw new DnnRuntimeException(CaffeNative.GetLastError()) { Source = CaffeNative.GetLastErrorSource() };
            }
        }

        public int MaxBatchSize
        {
            get
            {
                try
                {
                    return GetMaxBatchSize(m_pNetwork);
                }
                catch (SEHException)
                {
                    throw new DnnRuntimeException(CaffeNative.GetLastError()) { Source = CaffeNative.GetLastErrorSource() };
                }
            }
        }

        public int BatchSize
        {
            get
            {
                try
                {
                    return GetBatchSize(m_pNetwork);
                }
                catch (SEHException)
                {
                    throw new DnnRuntimeException(CaffeNative.GetLastError()) { Source = CaffeNative.GetLastErrorSource() };
                }
            }
            // The value goes straight to native code, with no managed check against MaxBatchSize.
            set
            {
                try
                {
                    SetBatchSize(m_pNetwork, value);
                }
                catch (SEHException)
                {
                    throw new DnnRuntimeException(CaffeNative.GetLastError()) { Source = CaffeNative.GetLastErrorSource() };
                }
            }
        }

        public string InitializationStatus
        {
            get
            {
                try
                {
                    return GetInitializationStatus(m_pNetwork);
                }
                catch (SEHException)
                {
                    throw new DnnRuntimeException(CaffeNative.GetLastError()) { Source = CaffeNative.GetLastErrorSource() };
                }
            }
        }

        #endregion
    }
}
