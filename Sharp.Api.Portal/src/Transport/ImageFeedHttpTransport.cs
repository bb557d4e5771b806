using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Text;
using System.Web;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Diagnostics;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;
using Lantedor.LicensePlateManagement.Sharp.Common.Imaging;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Transport
{
    using Logger = Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Diagnostics.Logger;
    /// <summary>
    /// Http specific transport that serves push live feed.
    /// </summary>
    internal sealed class ImageFeedHttpTransport : IImageFeedTransport, IDisposable
    {
        public const string BoundaryMarker = "imagefeedinfo";

        /// <summary>
        /// Size in bytes of the memory buffer where the ImageFeedInfo will be written to the client.
        /// </summary>
        const int XmlContentTypeBuffer = 512000;

        private static readonly DataContractSerializer DataContractSerializer;

        /// <summary>
        /// The boundary seperator between images and xml.
        /// </summary>
        private const string ImageFeedInfoBoundary = "\r\n\r\n--imagefeedinfo\r\n";
        /// <summary>
        /// To avoid multiple encoding from the same string, here is the serialized boundary message.
        /// </summary>
        private static readonly byte[] ImageFeedInfoBoundaryBytes;
        /// <summary>
        /// Template to avoid concatenation of the xml boundary.
        /// </summary>
        private static readonly string ImagesMetadataHeaderTemplate;
        /// <summary>
        /// Template to avoid concatenation of the jpeg boundary.
        /// </summary>
        private static readonly string ImageDataHeaderTemplate;

        private readonly byte[] m_xmlContentTypeBuffer = new byte[XmlContentTypeBuffer];
        private readonly SwapChain m_swapChain;
        private bool m_disposed;

        static ImageFeedHttpTransport()
        {
            // Encode the boundary only once.
            ImageFeedInfoBoundaryBytes = Encoding.UTF8.GetBytes(ImageFeedInfoBoundary);

            // {0} serves for string.Format length.
            var metadatastringBuilder = new StringBuilder();
            metadatastringBuilder.Append(ImageFeedInfoBoundary);
            metadatastringBuilder.Append("Content-Type: text/xml\r\n");
            metadatastringBuilder.Append("Content-Length: {0}\r\n\r\n");
            ImagesMetadataHeaderTemplate = metadatastringBuilder.ToString();

            // {0} serves for string.Format length.
            var imagestringBuilder = new StringBuilder();
            imagestringBuilder.Append(ImageFeedInfoBoundary);
            imagestringBuilder.Append("Content-Type: image/jpeg\r\n");
            imagestringBuilder.Append("Content-Length: {0}\r\n\r\n");
            ImageDataHeaderTemplate = imagestringBuilder.ToString();
            DataContractSerializer = new DataContractSerializer(typeof(List<ImageFeedInfo>));
        }

        public ImageFeedHttpTransport(LiveFeedBufferPool liveFeedBufferPool)
        {
            m_swapChain = new SwapChain(liveFeedBufferPool);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (m_disposed)
            {
                return;
            }

            m_disposed = true;
            if (!disposing)
            {
                return;
            }

            m_swapChain.Dispose();
        }

        public void OnStreamAvailable(Stream outputStream, HttpContent httpContent, TransportContext transportContext)
        {
            if (m_disposed) throw new ObjectDisposedException("The transport has been disposed.");

            httpContent.Headers.ContentType = new MediaTypeHeaderValue("text/xml");

            try
            {
                // Try to share this buffer between clients to reduce memory consumption.
                // Since xmlContentType(s) will be serialized synchronously, we can safely assume that the memory stream
                // is not being accessed concurrently.
                using (MemoryStream bufferStream = new MemoryStream(m_xmlContentTypeBuffer))
                {
                    while (!m_disposed)
                    {
                        // note: this thread might hang here if the live feed is stopped.
                        m_swapChain.BackBufferUpdated.WaitOne();
                        if (m_disposed)
                        {
                            break;
                        }

                        ILiveFeedBuffer activeBuffer = m_swapChain.SwapBuffers();
                        var feedInfo = activeBuffer.FeedInfo;
                        if (feedInfo == null)
                            continue;

                        // Write stream using serializers.
                        SerializeXmlContentType(bufferStream, outputStream, feedInfo);
                        SerializeJpegContentType(outputStream, feedInfo);
                    }
                }
                return;
            }
            catch (HttpException e)
            {
                // Client has unexpectedly disconnected from feed.
                // This can occur if user has closed browser window.
                const int ERR_CONNECTION_ABORTED = unchecked((int)0x800704CD);
                if (e.ErrorCode == ERR_CONNECTION_ABORTED)
                {
                    Logger.Current.TraceEvent(TraceEventType.Verbose, 0, "ImageFeedHttpTransport: The remote host has closed the connection.");
                }
                else
                {
                    Logger.Current.TraceEvent(TraceEventType.Error, 0, e.ToString());
                }
            }
            catch (ObjectDisposedException)
            {
                // The transport was disposed while streaming.
            }
            catch (IOException)
            {
                // Nothing to do.
            }
            catch (Exception e)
            {
                Logger.Current.TraceEvent(TraceEventType.Error, 0, e.ToString());
            }
            finally
            {
                outputStream.Close();
            }
        }

        /// <summary>
        /// Slow writer will unlock the input, losing the frame order.
        /// </summary>
        public void Send(List<ImageFeedInfo> imageFeedInfo)
        {
            m_swapChain.WriteToBackBuffer(imageFeedInfo);
        }

        /// <param name="count">Size in bytes that has been uploaded and still needs to be processed.</param>
        /// <param name="completing">The server finished receiving the stream, files are being processed.</param>
        /// <param name="completed">The file processing is done, final result is ready for client.</param>
        public void DownloadProgression(string token, long count, bool completing, bool completed)
        {
            // Download progression event not supported for this transport.
        }

        /// <summary>
        /// Serializer for jpeg content type.
        /// Jpeg content type is a serie of jpeg files separated by boundary messages.
        /// </summary>
        private static void SerializeJpegContentType(Stream outputStream, IEnumerable<ImageFeedInfo> imageFeedInfos)
        {
            foreach (var frame in imageFeedInfos)
            {
                int imageSize = frame.ImageSize;
                if (imageSize == 0)
                    continue;
                string ceilength = string.Format(ImageDataHeaderTemplate, imageSize);
                byte[] ceBytes = Encoding.UTF8.GetBytes(ceilength);
                outputStream.Write(ceBytes, 0, ceBytes.Length);
                outputStream.Write(frame.Image, 0, imageSize);
                outputStream.Write(ImageFeedInfoBoundaryBytes, 0, ImageFeedInfoBoundaryBytes.Length);
            }
        }

        /// <summary>
        /// Serializer for xml content type.
        /// First, all image feed infos are serialized in an intermediate buffer because we need to add the content type size
        /// in the ASCII header message.
        /// A boundary message ending with \r\n\r\n is added at the end for the jpeg to know all the xml has been read.
        /// </summary>
        private void SerializeXmlContentType(Stream bufferStream, Stream outputStream, IEnumerable<ImageFeedInfo> imageFeedInfos)
        {
            bufferStream.Seek(0, SeekOrigin.Begin);
            DataContractSerializer.WriteObject(bufferStream, imageFeedInfos);
            var xmlSize = (int)bufferStream.Position;

            string ceXmlContentType = string.Format(ImagesMetadataHeaderTemplate, xmlSize);

            // write xml header
            byte[] ceXmlBytes = Encoding.UTF8.GetBytes(ceXmlContentType);
            outputStream.Write(ceXmlBytes, 0, ceXmlBytes.Length);

            // write xml
            outputStream.Write(m_xmlContentTypeBuffer, 0, xmlSize);

            // xml - jpeg boundary
            outputStream.Write(ImageFeedInfoBoundaryBytes, 0, ImageFeedInfoBoundaryBytes.Length);
        }
    }
}
