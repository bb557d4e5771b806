/*
 * Base for readers that turn a multipart HTTP stream into a sequence of objects. A derived class
 * implements ProcessStream to read one item using the shared MultipartStreamReader and
 * DataContractSerializer. Enumeration calls ProcessStream repeatedly until the reader reports end
 * of stream. Items are produced lazily, one per MoveNext, and all enumerations read from the same
 * underlying stream position. Disposing releases the stream reader.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.IO.Http
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Serialization;

    /// <summary>
    /// <para>Represents a multipart feed for the <typeparamref name="TContentType" />.</para>
    /// <para>When asynchronous feeds are used, this class has the charge of faithfully deserializing (in a usable format)
    /// the buffers the feed provides, either this a byte[][] or an async Stream.</para>
    /// </summary>
    /// <typeparam name="TContentType">The expected type of the stream.</typeparam>
    /// <remarks>
    /// <para>To a multipart stream one generally sees in http protocol a content stream with one or
    /// more headers of contents and a secondary content. For some background information:</para>
    ///
    /// <para>https://www.w3.org/Protocols/rfc1341/7_2_Multipart.html
    /// https://serverfault.com/questions/271996/what-hints-regarding-http-multipart-mixed-responses-implementations-does-rfc-228</para>
    /// </remarks>
    public abstract class MultipartWebResponseReader<TContentType> : IDisposable, IEnumerable<TContentType>
        where TContentType : class, new()
    {
        /// <summary>
        /// The deserializer, created once and reused for every part of the stream.
        /// </summary>
        private readonly DataContractSerializer m_contentTypeSerializer;

        /// <summary>
        /// Wraps the stream and boundary given to the constructor, is shared by every ProcessStream
        /// call, and is disposed with this object.
        /// </summary>
        private readonly MultipartStreamReader m_streamReader;

        private bool m_disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="MultipartWebResponseReader{TContentType}" /> class.
        /// </summary>
        /// <param name="stream">Opened stream.</param>
        /// <param name="boundary">Boundary tag that separates each multipart sections.</param>
        protected MultipartWebResponseReader(Stream stream, string boundary)
        {
            // Built for TContentType, so derived classes deserialize only that type, for example
            // List<ImageFeedInfo> for the image feed reader.
            m_contentTypeSerializer = new DataContractSerializer(typeof(TContentType));
            m_streamReader = new MultipartStreamReader(stream, boundary);
        }

        /// <summary>
        /// Content type of the multi-part.
        /// </summary>
        protected DataContractSerializer ContentTypeSerializer => m_contentTypeSerializer;

        /// <summary>
        /// Stream reader.
        /// </summary>
        protected MultipartStreamReader StreamReader => m_streamReader;

        /// <inheritdoc />
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// For disposing and cleaning up the resources of a derived class.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Calls after the first do nothing, so the stream reader is disposed at most once.
            if (m_disposed)
            {
                return;
            }

            m_disposed = true;

            if (disposing)
            {
                m_streamReader.Dispose();
            }
        }

        /// <summary>
        /// Returns an instance of type <typeparamref name="TContentType"/>.
        /// </summary>
        /// <returns></returns>
        protected abstract TContentType ProcessStream();

        /// <inheritdoc />
        public IEnumerator<TContentType> GetEnumerator()
        {
            // Eof is checked only before each item, so whatever ProcessStream returns is yielded,
            // even an empty result.
            while (!m_streamReader.Eof)
            {
                yield return ProcessStream();
            }
        }

        /// <inheritdoc />
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
