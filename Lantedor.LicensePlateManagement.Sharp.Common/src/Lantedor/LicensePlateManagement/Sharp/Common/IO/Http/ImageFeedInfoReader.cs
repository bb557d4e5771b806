/*
 * Reads one live feed frame at a time from a multipart HTTP stream. It first reads the text/xml
 * part and deserializes it into a list of ImageFeedInfo. It then reads one image/jpeg part per
 * entry, in the same order, into byte arrays kept by this reader. ProcessStream drives this
 * sequence, and the base class enumerator calls it repeatedly until the stream ends. The image
 * arrays and the metadata buffer are reused on every call, so the images returned for one frame
 * are overwritten by the next; a consumer that keeps them must copy them first.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.IO.Http
{
    using System.Collections.Generic;
    using System.IO;
    using Lantedor.LicensePlateManagement.Sharp.Common.Entities;

    /// <summary>
    /// MIME buffer {byte[][]} is represented as:
    /// (Note that indentation here just to be clear).
    /// --imagefeedinfo                 Boundary
    /// Content-Type:text/xml           Start of metadata chunk
    /// Content-Length:124              <------+
    ///                                          +--- Keep reading until Content-Length
    /// [1,{X,1,1,255,255,},124]                 <------+
    /// --imagefeedinfo                 Boundary
    /// Content-Type:image/jpeg         Start of image chunk
    /// Content-Length:8050             <------+
    ///                                        +--- Keep reading until Content-Length
    /// 0xFFD89CC2...                          <-------+
    /// --imagefeedinfo                 Boundary
    /// </summary>
    public sealed class ImageFeedInfoReader : MultipartWebResponseReader<List<ImageFeedInfo>>
    {
        /// <summary/> <remarks>Buffer used to read the xml metadata chunk.</remarks>
        private const int ContentTypeBufferSize = 128 * 1024;

        /// <summary/>
        private const int ImageBufferSize = 2 * 1024 * 1024;

        /// <summary/>
        private const string ImageFeedInfoBoundary = "--imagefeedinfo";

        /// <summary/>
        private const string JpegContentType = "image/jpeg";

        /// <summary/>
        private const string XmlContentType = "text/xml";

        /// <summary>
        /// Image buffers, one per image feed info, reused between reads.
        /// </summary>
        private readonly List<byte[]> m_imagesBuffers;

        /// <summary>
        /// Temporary buffer used to read asynchronous buffers.
        /// </summary>
        private readonly byte[] m_readBuffer;

        /// <summary>
        /// Initializes a new instance of the <see cref="ImageFeedInfoReader" /> class.
        /// </summary>
        public ImageFeedInfoReader(Stream stream)
            : base(stream, ImageFeedInfoBoundary)
        {
            // Starts empty; UpdateImageBuffers adds 2 MiB arrays only when a frame lists more
            // entries than any earlier frame, and never removes them.
            m_imagesBuffers = new List<byte[]>();
            // Holds only the xml metadata part, so the metadata Content-Length may be at most
            // 131,072 bytes.
            m_readBuffer = new byte[ContentTypeBufferSize];
        }

        /// <summary>
        /// Deserializes the stream.
        /// </summary>
        /// <returns>The deserialized image feed infos with their images.</returns>
        protected override List<ImageFeedInfo> ProcessStream()
        {
            var result = ExtractImageFeedMetadata();

            // Ensures there is one image buffer per image feed info.
            UpdateImageBuffers(result);

            // The i-th metadata entry is paired with the i-th jpeg part that follows it, so the
            // metadata list must be in the same order as the image parts.
            for (var i = 0; i < result.Count; i++)
            {
                var buffer = m_imagesBuffers[i];
                // Each array is always 2 MiB long, so ImageSize is the only count of valid bytes
                // in Image; it is 0 when the part is missing, is not jpeg, or is too large. The
                // cast cannot overflow because the size never exceeds the buffer length.
                result[i].ImageSize = (int)ExtractImage(buffer);
                result[i].Image = buffer;
            }

            return result;
        }

        /// <summary>
        /// Extracts the image from the response stream and returns the size of the image extracted.
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns>Image size in bytes.</returns>
        private uint ExtractImage(byte[] buffer)
        {
            // No further boundary means the stream holds no more parts, and the entry gets size 0.
            if (!StreamReader.MoveToBoundary())
            {
                return 0;
            }

            var contentType = StreamReader.ReadContentType();

            if (!string.Equals(contentType, JpegContentType))
            {
                return 0;
            }

            // Move to content length
            var imageSize = StreamReader.ReadContentLength();
            // Zero and any size over the 2,097,152-byte buffer are rejected before reading, so
            // ReadBytes never writes past the array; a Content-Length of 8050 passes and fills the
            // first 8050 bytes.
            if (imageSize == 0 || imageSize > buffer.Length)
            {
                return 0;
            }

            // Move to buffer
            StreamReader.MoveToNextNonEmptyLine();

            StreamReader.ReadBytes(buffer, 0, (int)imageSize);

            return imageSize;
        }

        /// <summary>
        /// Extracts the image feed metadata from the response stream.
        /// </summary>
        /// <returns>The image feed info objects. If no objects were read, it returns an empty list.</returns>
        private List<ImageFeedInfo> ExtractImageFeedMetadata()
        {
            var results = new List<ImageFeedInfo>();

            var validXmlFound = false;
            uint metadataLength;
            // Parts that are not text/xml are passed over by looping to the next boundary until an
            // xml part has been read.
            do
            {
                if (!StreamReader.MoveToBoundary())
                {
                    return results;
                }

                // Find boundary and Content-Type
                var contentType = StreamReader.ReadContentType();
                metadataLength = StreamReader.ReadContentLength();

                // If we are into the metadata part, then read metadataLength bytes
                if (!string.IsNullOrEmpty(contentType) && string.Equals(contentType, XmlContentType))
                {
                    // With the 131,072-byte read buffer, a metadata length of 124 is read, while 0
                    // or anything larger ends the search with an empty list.
                    if (metadataLength == 0 || metadataLength > m_readBuffer.Length)
                    {
                        return results;
                    }

                    // Move to buffer
                    StreamReader.MoveToNextNonEmptyLine();

                    StreamReader.ReadBytes(m_readBuffer, 0, (int)metadataLength);

                    validXmlFound = true;
                }
            }
            while (!validXmlFound);

            // Open memory stream to deserialize the xml content.
            using (var memoryStream = new MemoryStream(m_readBuffer, 0, (int)metadataLength))
            {
                // The serializer was built for List<ImageFeedInfo>, the type argument of the base
                // class, so the cast matches. Only the first metadataLength bytes are passed in,
                // since the rest of the buffer may still hold an earlier frame's data.
                return (List<ImageFeedInfo>)ContentTypeSerializer.ReadObject(memoryStream);
            }
        }

        private void UpdateImageBuffers(ICollection<ImageFeedInfo> imageFeedInfos)
        {
            if (imageFeedInfos == null)
            {
                return;
            }

            // There are already enough buffer for all the ImageFeedInfo, no resize event needed.
            if (m_imagesBuffers.Count >= imageFeedInfos.Count)
            {
                return;
            }

            // Example: with 3 buffers and a frame of 5 entries, 2 more arrays are added, after
            // which m_imagesBuffers[i] exists for every index ProcessStream uses.
            var missingBufferCount = imageFeedInfos.Count - m_imagesBuffers.Count;
            for (var i = 0; i < missingBufferCount; i++)
            {
                m_imagesBuffers.Add(new byte[ImageBufferSize]);
            }
        }
    }
}
