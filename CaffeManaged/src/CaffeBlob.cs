/*
 * Managed wrapper over one native Caffe blob, reached through a CaffeBlobHandle. Each constructor
 * obtains the handle from a network handle and an index, and every member forwards to a P/Invoke
 * entry point with that handle. A native failure surfaces as SEHException and is rethrown as
 * DnnInitException during construction or DnnRuntimeException afterwards, carrying CaffeNative's
 * last error text and source. CopyTo and CopyFrom check array and blob bounds in managed code,
 * using Count as the blob size, before any native call. Dispose releases the handle and clears the
 * field.
 */
using System;
using System.Runtime.InteropServices;
using DeepLearningInterop;
using System.Linq;

namespace CaffeManaged
{
    /// <summary>
    /// The constructors are internal, so instances come only from this assembly; CaffeNetwork, for
    /// example, caches them per blob index.
    /// </summary>
    public class CaffeBlob : IBlob
    {
        #region externs
        /// <summary>
        /// Creates a handle for the network-wide blob at blobIndex; the two-argument constructor
        /// uses it.
        /// </summary>
        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeBlob_Create", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        static extern CaffeBlobHandle CreateBlob(CaffeNetworkHandle pNetwork, int blobIndex);

        /// <summary>
        /// Here blobIndex counts within the layer at layerIndex: CaffeNetwork.LayerBlobs passes 0
        /// up to that layer's blob count minus one.
        /// </summary>
        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeBlob_CreateLayer", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        static extern CaffeBlobHandle CreateLayerBlob(CaffeNetworkHandle pNetwork, int blobIndex, int layerIndex);

        // shape
        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeBlob_GetName", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        static extern string GetName(CaffeBlobHandle pBlob);

        /// <summary>
        /// Returns the length of the shape, which sizes the array that GetShape fills.
        /// </summary>
        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeBlob_GetShapeSize", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        static extern int GetShapeSize(CaffeBlobHandle pBlob);

        /// <summary>
        /// The native side receives only a pointer and writes into it, so the array must already
        /// hold GetShapeSize elements.
        /// </summary>
        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeBlob_GetShape", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        static extern void GetShape(CaffeBlobHandle pBlob, [MarshalAs(UnmanagedType.LPArray)] int[] shape);

        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeBlob_GetCount", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        static extern int GetCount(CaffeBlobHandle pBlob);

        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeBlob_CountFromDim", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        static extern int GetCountFromDim(CaffeBlobHandle pBlob, int startDim);

        /// <summary>
        /// An LPArray reaches native code as a bare pointer, hence the separate length argument.
        /// </summary>
        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeBlob_Reshape", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        static extern void Reshape(CaffeBlobHandle pBlob, [MarshalAs(UnmanagedType.LPArray)] int[] newShape, int newShapeLength);

        /// <summary>
        /// The arguments go in the order number, channel, h, w; the public Offset maps its y and x
        /// onto h and w.
        /// </summary>
        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeBlob_Offset", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        static extern int Offset(CaffeBlobHandle pBlob, int number, int channel, int h, int w);

        // data transfer
        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeBlob_CopyTo", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        static extern void CopyTo(CaffeBlobHandle pBlob, [MarshalAs(UnmanagedType.LPArray)] float[] destinationArray, int blobOffset, int count);

        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeBlob_CopyImageFrom", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        static extern void CopyImageFrom(CaffeBlobHandle pBlob, [MarshalAs(UnmanagedType.LPArray)] byte[] sourceArray, int sourceArrayLength,
            int number, int channel, float scale, float bias, int subtractMean);

        /// <summary>
        /// sourceArrayLength is the whole array's length, passed alongside the number of elements
        /// to copy.
        /// </summary>
        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeBlob_CopyFrom", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        static extern void CopyFrom(CaffeBlobHandle pBlob, [MarshalAs(UnmanagedType.LPArray)] float[] sourceArray, int sourceArrayLength, int blobOffset, int count);

        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeBlob_CopyAndNormalizeImageFrom", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        static extern void CopyAndNormalizeImageFrom(CaffeBlobHandle pBlob, [MarshalAs(UnmanagedType.LPArray)] byte[] pixels,
            int pixelsLength, int number, int channel);

        #endregion
        #region private member variable

        /// <summary>
        /// Native blob handle; null after Dispose.
        /// </summary>
        CaffeBlobHandle m_pBlob;

        #endregion

        #region constructor/destructor

        /// <summary>
        /// A failure while creating the handle becomes DnnInitException, not DnnRuntimeException,
        /// which marks it as a construction error.
        /// </summary>
        internal CaffeBlob(CaffeNetworkHandle pNetwork, int blobIndex)
        {
            try
            {
                m_pBlob = CreateBlob(pNetwork, blobIndex);
            }
            catch (SEHException)
            {
                throw new DnnInitException(CaffeNative.GetLastError()) { Source = CaffeNative.GetLastErrorSource() };
            }
        }

        internal CaffeBlob(CaffeNetworkHandle pNetwork, int blobIndex, int layerIndex)
            : this(pNetwork, blobIndex)
        {
            try
            {
                // The chained constructor has already opened a network-level handle for blobIndex.
                // That handle is released here before the layer blob handle replaces it, so only
                // one handle stays open.
                m_pBlob?.Dispose();
                m_pBlob = CreateLayerBlob(pNetwork, blobIndex, layerIndex);
            }
            catch (SEHException)
            {
                throw new DnnInitException(CaffeNative.GetLastError()) { Source = CaffeNative.GetLastErrorSource() };
            }
        }

        public void Dispose()
        {
            m_pBlob?.Dispose();
            // Clearing the field makes a second Dispose do nothing, because the null-conditional
            // call skips it.
            m_pBlob = null;
        }

        #endregion

        #region methods

        public string Name
        {
            get
            {
                try
                {
                    return GetName(m_pBlob);
                }
                catch (SEHException)
                {
                    throw new DnnRuntimeException(CaffeNative.GetLastError()) { Source = CaffeNative.GetLastErrorSource() };
                }
            }
        }

        public int[] Shape
        {
            get
            {
                try
                {
                    // The size is queried first because GetShape writes into the array it is
                    // given. A blob with no dimensions yields an empty array.
                    int[] shape = new int[GetShapeSize(m_pBlob)];
                    GetShape(m_pBlob, shape);
                    return shape;
                }
                catch (SEHException)
                {
                    throw new DnnRuntimeException(CaffeNative.GetLastError()) { Source = CaffeNative.GetLastErrorSource() };
                }
            }
        }

        public void Reshape(int[] newShape)
        {
            try
            {
                Reshape(m_pBlob, newShape, newShape.Length);
            }
            catch (SEHException)
            {
                throw new DnnRuntimeException(CaffeNative.GetLastError()) { Source = CaffeNative.GetLastErrorSource() };
            }
        }

        public int CountFromDim(int startDim)
        {
            try
            {
                return GetCountFromDim(m_pBlob, startDim);
            }
            catch (SEHException)
            {
                throw new DnnRuntimeException(CaffeNative.GetLastError()) { Source = CaffeNative.GetLastErrorSource() };
            }
        }

        public int Count
        {
            get
            {
                try
                {
                    return GetCount(m_pBlob);
                }
                catch (SEHException)
                {
                    throw new DnnRuntimeException(CaffeNative.GetLastError()) { Source = CaffeNative.GetLastErrorSource() };
                }
            }
        }

        /// <summary>
        /// y and x default to 0, so Offset(n, c) addresses the element at h = 0, w = 0 of channel c
        /// in item n.
        /// </summary>
        public int Offset(int number, int channel, int y = 0, int x = 0)
        {
            try
            {
                return Offset(m_pBlob, number, channel, y, x);
            }
            catch (SEHException)
            {
                throw new DnnRuntimeException(CaffeNative.GetLastError()) { Source = CaffeNative.GetLastErrorSource() };
            }
        }

        public void CopyTo(float[] destinationArray, int blobOffset = 0, int count = 0)
        {
            if (destinationArray == null)
            {
                throw new ArgumentNullException(nameof(destinationArray));
            }
            // A count of 0 means "as many as fit": the smaller of the array length and the
            // elements left after blobOffset. Example: Count 10, blobOffset 4 and an 8-element
            // array give count 6, and both checks below pass (8 ≥ 6, 10 ≥ 4 + 6).
            if (count == 0)
            {
                count = Math.Min(destinationArray.Length, Count - blobOffset);
            }
            // An out-of-range request is rejected with IndexOutOfRangeException here, before any
            // native call is made.
            if (destinationArray.Length < count)
            {
                throw new IndexOutOfRangeException("Destination array is smaller than count.");
            }
            if (Count < blobOffset + count)
            {
                throw new IndexOutOfRangeException("Blob is smaller than offset + count.");
            }
            try
            {
                CopyTo(m_pBlob, destinationArray, blobOffset, count);
            }
            catch (SEHException)
            {
                throw new DnnRuntimeException(CaffeNative.GetLastError()) { Source = CaffeNative.GetLastErrorSource() };
            }
        }

        /// <summary>
        /// scale, bias and subtractMean go to the native copy unchanged. Unlike CopyTo and
        /// CopyFrom, this method makes no managed size check, only the null check.
        /// </summary>
        public void CopyImageFrom(byte[] sourceArray, int number, int channel, float scale = 1.0f, float bias = 0.0f, int subtractMean = 2)
        {
            if (sourceArray == null)
            {
                throw new ArgumentNullException(nameof(sourceArray));
            }
            try
            {
                CopyImageFrom(m_pBlob, sourceArray, sourceArray.Length, number, channel, scale, bias, subtractMean);
            }
            catch (SEHException)
            {
                throw new DnnRuntimeException(CaffeNative.GetLastError()) { Source = CaffeNative.GetLastErrorSource() };
            }
        }

        public void CopyFrom(float[] sourceArray, int blobOffset = 0, int count = 0)
        {
            if (sourceArray == null)
            {
                throw new ArgumentNullException(nameof(sourceArray));
            }
            // Same defaulting as CopyTo. Example: Count 6, blobOffset 0 and a 10-element source
            // make count 6, so only the first six values are copied.
            if (count == 0)
            {
                count = Math.Min(sourceArray.Length, Count - blobOffset);
            }
            if (sourceArray.Length < count)
            {
                throw new IndexOutOfRangeException("Source array is smaller than count.");
            }
            if (Count < blobOffset + count)
            {
                throw new IndexOutOfRangeException("Blob is smaller than offset + count.");
            }
            try
            {
                // The full source length and count are both passed; the checks above have already
                // kept count within the array and within the blob.
                CopyFrom(m_pBlob, sourceArray, sourceArray.Length, blobOffset, count);
            }
            catch (SEHException)
            {
                throw new DnnRuntimeException(CaffeNative.GetLastError()) { Source = CaffeNative.GetLastErrorSource() };
            }
        }

        public void CopyAndNormalizeImageFrom(byte[] pixels, int number = 0, int channel = 0)
        {
            // The minimum byte count is the blob's count from dimension 2 on, read from the
            // current shape, so a Reshape changes the minimum.
            int inputPadSize = CountFromDim(2);
            if (pixels.Length < inputPadSize)
            {
                throw new DnnRuntimeException("Pixel buffer is too small to fill image in blob.");
            }
            try
            {
                CopyAndNormalizeImageFrom(m_pBlob, pixels, pixels.Length, number, channel);
            }
            catch (SEHException)
            {
                throw new DnnRuntimeException(CaffeNative.GetLastError()) { Source = CaffeNative.GetLastErrorSource() };
            }
        }

        #endregion
    }
}
