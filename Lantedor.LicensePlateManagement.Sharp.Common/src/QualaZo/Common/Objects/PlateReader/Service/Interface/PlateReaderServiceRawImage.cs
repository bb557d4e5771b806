/*
 * Holds one camera image as a data contract: dimensions, colour format, pixel bytes that may still
 * be compressed, timestamp and exposure index. Bytes per pixel, bits per pixel, stride and the
 * colour flag are all recomputed from the colour format and width on each read, so changing the
 * format is what changes them. Uncompress decodes the bytes in place and may reshape the image.
 * Copy duplicates another image's pixels into this one and reuses the buffer when the length
 * matches. YuvToRgb turns YUYV data into three bytes per pixel in a buffer the object keeps and
 * reuses.
 */
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Imaging;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.Serialization;

namespace QualaZo.Common.Objects.PlateReader.Service.Interface
{
    /// <summary> The raw (can be compressed) representation of an image from a machine-vision camera. </summary>
    [DataContract]
    public class PlateReaderServiceRawImage : IImage, IExtensibleDataObject
    {
        /// <summary>
        /// Upper bound applied by Clip, the largest value a byte channel holds.
        /// </summary>
        private const int MaxGrayValues = 255;

        /// <summary> A format type.</summary>
        public enum ColourFormatType
        {
            /// <summary> NONE</summary>
            NONE = 0,
            /// <summary> RGB</summary>
            RGB = 1,
            /// <summary> YUYV</summary>
            YUYV = 2,
            /// <summary> GreyScale</summary>
            GreyScale = 3
        }

        [Obfuscation(Exclude = true)]
        public enum CompressedImageFormatType : int
        {
            Jpeg = 1,
            Png = 2
        }

        /// <summary> The colour format.</summary>
        protected ColourFormatType m_colourFormat;

        /// <summary>
        /// The BytesPerPixel getter recomputes this backing field from the colour format on every
        /// read, so values written through BitPerPixel or by deserialization are overwritten.
        /// </summary>
        private int m_bytesPerPixel;
        private byte[] m_doubleSize;
        private byte[] m_rgb;
        private bool m_isColour;

        private int m_stride;

        /// <summary> Gets the bits in a pixel.</summary>
        /// <value> The bits per pixel.</value>
        [DataMember]
        public int BitPerPixel
        {
            // Derived from the colour format: RGB gives 3 * 8 = 24 and YUYV gives 16. A value set
            // here, such as 12 giving (int)1.5 = 1, is replaced on the next read of BytesPerPixel.
            get => BytesPerPixel * 8;
            set => m_bytesPerPixel = (int)(value / 8d);
        }

        /// <summary> Gets the bytes in a pixel.</summary>
        /// <value> The bytes per pixel.</value>
        [DataMember]
        public int BytesPerPixel
        {
            get
            {
                // NONE counts as one byte per pixel like GreyScale, so an image whose format was
                // never set reads as 8-bit monochrome. An out-of-range enum value gives 0, which
                // makes Stride 0.
                switch (m_colourFormat)
                {
                    case ColourFormatType.NONE:
                    case ColourFormatType.GreyScale:
                        m_bytesPerPixel = 1;
                        break;

                    case ColourFormatType.RGB:
                        m_bytesPerPixel = 3;
                        break;

                    case ColourFormatType.YUYV:
                        m_bytesPerPixel = 2;
                        break;

                    default:
                        m_bytesPerPixel = 0;
                        break;
                }

                return m_bytesPerPixel;
            }
            private set => m_bytesPerPixel = value;
        }

        /// <summary> Gets the colour format.</summary>
        /// <value> The colour format.</value>
        [DataMember]
        public ColourFormatType ColourFormat
        {
            get => m_colourFormat;
            set => m_colourFormat = value;
        }

        /// <summary> Gets the data.</summary>
        /// <value> The data.</value>
        [DataMember]
        public byte[] Data { get; set; }

        /// <summary> Gets the index of the exposure corresponding to this image.</summary>
        /// <value>The index of the exposure.</value>
        /// <remarks>Negative values indicate that the exposure index is not known (however some older clients set this to zero).</remarks>
        [DataMember]
        public int ExposureIndex { get; private set; }

        /// <summary> Gets or sets the extension data.</summary>
        /// <value> The extension data.</value>
        public ExtensionDataObject ExtensionData { get; set; }

        /// <summary> Gets the height.</summary>
        /// <value> The height.</value>
        [DataMember]
        public int Height { get; private set; }

        /// <summary> Gets a value indicating whether this object is colour.</summary>
        /// <value> <c>true</c> if this object is colour, <c>false</c> if not.</value>
        [DataMember]
        public bool IsColour
        {
            get
            {
                // Only RGB and YUYV count as colour; NONE and GreyScale are monochrome.
                m_isColour = m_colourFormat != ColourFormatType.NONE && m_colourFormat != ColourFormatType.GreyScale;
                return m_isColour;
            }
            private set => m_isColour = value;
        }

        /// <summary>
        /// Gets a value indicating whether raw image is compressed as JPEG / H264 or the like.
        /// JPEG is lossy compression. PNG or TIFF would be lossless.
        /// </summary>
        /// <value> <c>true</c> if this object is raw is compressed, <c>false</c> if not.</value>
        [DataMember]
        public bool IsCompressed { get; private set; }

        /// <summary> Gets the size.</summary>
        /// <value> The size.</value>
        [DataMember]
        public int Size { get; private set; }

        /// <summary> Gets the stride.</summary>
        /// <value> The stride.</value>
        [DataMember]
        public int Stride
        {
            get
            {
                // Rows carry no padding: a YUYV image 640 wide has a stride of 2 * 640 = 1280
                // bytes, and an RGB one 1920.
                m_stride = BytesPerPixel * Width;
                return m_stride;
            }
            private set => m_stride = value;
        }

        /// <summary> Gets when the image was taken.</summary>
        /// <value> The timestamp.</value>
        [DataMember]
        public DateTime Timestamp { get; private set; }

        /// <summary> Gets the width.</summary>
        /// <value>The width.</value>
        [DataMember]
        public int Width { get; private set; }

        /// <summary> Initializes a new instance of the <see cref="PlateReaderServiceRawImage"/> class.</summary>
        public PlateReaderServiceRawImage()
        {
            // Required for deserialization.
        }

        /// <summary> Initializes a new instance of the <see cref="PlateReaderServiceRawImage"/> class.</summary>
        /// <remarks> The data will be of size <c> bytesPerPixel * height * width </c> </remarks>
        /// <param name="width"> Width.</param>
        /// <param name="height"> Height.</param>
        /// <param name="colourFormat"> The colour format.</param>
        public PlateReaderServiceRawImage(int width, int height, ColourFormatType colourFormat)
        {
            Width = width;
            Height = height;
            m_colourFormat = colourFormat;
            // Size and the zero-filled buffer follow from the format; an RGB image of 640 x 480
            // gets 1920 * 480 = 921600 bytes.
            Size = Stride * Height;
            Data = new byte[Size];
        }

        /// <summary> Initializes a new instance of the <see cref="PlateReaderServiceRawImage"/> class.</summary>
        /// <remarks> The data will be of the given <c> bitPerPixel </c> </remarks>
        /// <param name="width"> Width.</param>
        /// <param name="height"> Height.</param>
        /// <param name="colourFormat"> The colour format.</param>
        /// <param name="bitsPerPixel"> The bits per pixel.</param>
        /// <param name="data"> Raw Data.</param>
        /// <param name="size"> Data size.</param>
        /// <param name="timestamp"> The timestamp.</param>
        /// <param name="compressed">
        /// Indicates whether the image is compressed as JPEG / H264 or the like.
        /// JPEG is lossy compression. PNG or TIFF would be lossless.
        /// </param>
        /// <param name="exposureIndex">Index of the exposure corresponding to this image.</param>
        public PlateReaderServiceRawImage(int width, int height, ColourFormatType colourFormat, int bitsPerPixel, byte[] data, int size, DateTime timestamp, bool compressed, int exposureIndex)
        {
            // Initialize clamps negative dimensions to 0. Size comes from the caller instead of
            // being derived, so it can describe compressed data whose length is unrelated to width
            // and height.
            Initialize(width, height, colourFormat, timestamp);
            Data = data;
            Size = size;
            BitPerPixel = bitsPerPixel;
            IsCompressed = compressed;
            ExposureIndex = exposureIndex;
        }

        /// <summary> Copies the given image.</summary>
        /// <param name="source"> The source.</param>
        public void Copy(PlateReaderServiceRawImage source)
        {
            if (source == null)
            {
                return;
            }

            Initialize(source.Width, source.Height, source.ColourFormat, source.Timestamp);
            if (source.Data != null)
            {
                // The existing buffer is reused only when its length matches exactly; otherwise a
                // new array of the source's length is allocated, so the copy never shares pixel
                // memory with the source.
                if (Data == null || Data.Length != source.Data.Length)
                {
                    Data = new byte[source.Data.Length];
                }

                Buffer.BlockCopy(source.Data, 0, Data, 0, source.Data.Length);
            }
            else
            {
                Data = null;
            }

            IsCompressed = source.IsCompressed;
            Size = source.Size;
            ExposureIndex = source.ExposureIndex;

            // m_doubleSize is shared by reference with the source, not cloned.
            m_doubleSize = source.m_doubleSize;
        }

        /// <summary> Uncompresses this image (if compressed).</summary>
        public bool Uncompress()
        {
            // Returns false and leaves the image unchanged when the data is already raw or empty;
            // true means Data now holds decoded pixels.
            if (!IsCompressed)
            {
                return false;
            }

            if (Data == null || Data.Length == 0)
            {
                return false;
            }

            try
            {
                ImageFormat imageFormat;
                var uncompressedImage = ImageCompressor.Uncompress(Data, out imageFormat);
                if (uncompressedImage == null || uncompressedImage.Data == null)
                {
                    return false;
                }

                // A decoded image whose row length differs from this one is accepted only if
                // monochrome. It is then reshaped to a width equal to the decoded stride in format
                // NONE, at one byte per pixel, so the strides match afterwards. For example, an
                // image recorded as RGB 640 wide (stride 1920) whose data decodes to grey rows of
                // 640 bytes becomes 640 wide in NONE.
                if (Stride != uncompressedImage.Stride)
                {
                    if (uncompressedImage.IsColour)
                    {
                        // We do not currently support the uncompression of a colour image from anything other than NONE colour format type.
                        return false;
                    }

                    UpdateAndAllocateIfNecessary(uncompressedImage.Stride, uncompressedImage.Height,
                        ColourFormatType.NONE, Timestamp);
                }

                IsCompressed = false;

                // The decoded array is taken over as is, not copied; when the strides already
                // matched, width and format are left untouched, and height and size follow the
                // decoded image.
                Height = uncompressedImage.Height;
                Size = uncompressedImage.Size;
                Data = uncompressedImage.Data;
            }
            catch (Exception e)
            {
                Log.LogError("PlateReaderServiceRawImage", "Uncompress exception " + e.Message, e);
                // Any failure during decoding leaves the image marked compressed and reports false
                // instead of throwing.
                IsCompressed = true;
                return false;
            }

            return true;
        }

        /// <summary> Updates the and allocate if necessary.</summary>
        /// <param name="width"> The width.</param>
        /// <param name="height"> The height.</param>
        /// <param name="colourFormat"> The colour format.</param>
        /// <param name="timestamp"> The timestamp.</param>
        public void UpdateAndAllocateIfNecessary(int width, int height, ColourFormatType colourFormat, DateTime timestamp)
        {
            try
            {
                Initialize(width, height, colourFormat, timestamp);
                Size = Stride * Height;
                // The buffer only grows: a Data array at least as long as Size is kept even when
                // larger, so Data.Length can exceed Size.
                if (Data == null || Data.Length < Size)
                {
                    Data = new byte[Size];
                }
            }
            catch (Exception e)
            {
                Log.LogError("RawImage", "UpdateAndAllocate got an exception " + e.Message, e);
            }
        }

        /// <summary> Converts a YUV.</summary>
        /// <returns> The YUV. to RGB.</returns>
        public byte[] YuvToRgb()
        {
            // Only uncompressed YUYV data of sufficient length is converted; anything else returns null.
            if (m_colourFormat != ColourFormatType.YUYV || IsCompressed || Data == null || Data.Length < (long)Width * Height * 2)
            {
                return null;
            }

            var sizeRgb = Width * Height * 3;
            if (m_rgb == null || m_rgb.Length < sizeRgb)
            {
                m_rgb = new byte[sizeRgb];
            }

            unsafe
            {
                // Both arrays are pinned so the garbage collector cannot move them while the
                // pointer loop runs.
                fixed (void* rgb = m_rgb)
                {
                    fixed (void* yuy = Data)
                    {
                        ConvertYuvToRgb((IntPtr)yuy, (IntPtr)rgb, Height, Width);
                    }
                }
            }

            // The returned array is this object's internal buffer. The next call overwrites it,
            // and it may be longer than Width * Height * 3 if an earlier image was bigger.
            return m_rgb;
        }

        private static byte Clip(int color)
        {
            // Clamps a fixed-point result to the byte range; for example, 300 becomes 255 and -20
            // becomes 0.
            if (color > MaxGrayValues)
            {
                return MaxGrayValues;
            }

            if (color < 0)
            {
                return 0;
            }

            return (byte)color;
        }

        private static unsafe void ConvertYuvToRgb(IntPtr pInFrame, IntPtr pOutFrame, int pHeight, int pWidth)
        {
            try
            {
                var u = 0;
                var v = 0;
                var pixel32 = (byte*)pOutFrame.ToPointer();
                var pixel = (byte*)pInFrame.ToPointer();

                // Each pixel consumes two input bytes, a chroma byte and then a luma byte, and
                // produces three output bytes, so the input must hold at least Width * Height * 2
                // bytes.
                for (var i = 0; i < pHeight * pWidth; i++)
                {
                    // Chroma alternates between pixels: even pixels update v and odd pixels update
                    // u. Each value stays in effect for the next pixel, so neighbouring pixels
                    // share chroma.
                    if ((i % 2) == 0)
                    {
                        v = *pixel - 128;
                    }
                    else
                    {
                        u = *pixel - 128;
                    }

                    pixel++;

                    // Luma is offset by 16 and chroma by 128 to centre them at zero. The transform
                    // below uses coefficients scaled by 256, with +128 for rounding before the
                    // shift. For example, luma byte 235 with neutral chroma gives (298 * 219 +
                    // 128) >> 8 = 255 in every channel, and luma byte 16 gives 0.
                    var y = *pixel - 16;
                    pixel++;

                    // Do the color transform
                    var rTmp = (298 * y + 409 * v + 128) >> 8;
                    var gTmp = (298 * y - 100 * u - 208 * v + 128) >> 8;
                    var bTmp = (298 * y + 516 * u + 128) >> 8;

                    // B
                    *pixel32 = Clip(rTmp);
                    pixel32++;

                    // G
                    *pixel32 = Clip(gTmp);
                    pixel32++;

                    // R
                    *pixel32 = Clip(bTmp);
                    pixel32++;
                }
            }
            catch (Exception e)
            {
                // An exception inside the loop is logged and swallowed, leaving the rest of the
                // output buffer with whatever it held before.
                Log.LogError("PlateReaderServiceRawImage: ConvertYUVToRGB", e.Message, e);
            }
        }

        private void Initialize(int width, int height, ColourFormatType colourFormat)
        {
            // Negative sizes are clamped to 0; Size and Data are not touched here, so callers
            // adjust the buffer themselves.
            Width = Math.Max(0, width);
            Height = Math.Max(0, height);
            m_colourFormat = colourFormat;
        }

        private void Initialize(int width, int height, ColourFormatType colourFormat, DateTime timestamp)
        {
            Initialize(width, height, colourFormat);
            Timestamp = timestamp;
        }

        /// <summary>
        /// This runs before members are read, so a message without ExposureIndex leaves it at -1,
        /// meaning unknown; a value that is sent replaces it.
        /// </summary>
        [OnDeserializing]
        private void SetDefaultExposureIndex(StreamingContext c)
        {
            ExposureIndex = -1;
        }
    }
}
