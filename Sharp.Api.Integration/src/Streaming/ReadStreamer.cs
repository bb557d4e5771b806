/*
 * Streams plate reads to an HTTP client over one long-lived push response. SetResponseContent
 * attaches a PushStreamContent whose callback stores the output stream and then blocks on a wait
 * handle, which keeps the response open. WriteAsync writes each record to that stream as a
 * caller-supplied header, the plate bytes and a closing boundary, then flushes. A failed write
 * signals the wait handle, which lets the callback return so the push response can end. Dispose
 * closes the stream and the wait handle.
 */
namespace Lantedor.LicensePlateManagement.PlateReader.Api.Integration.Streaming
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web;
    using QualaZo.Common.Objects.PlateReader.Interface;
    using Diagnostics;
    using Lantedor.LicensePlateManagement.Sharp.Common.IntegrationApi;

    public sealed class ReadStreamer : IReadStreamer, IDisposable
    {
        /// <summary>
        /// Written after every record. The leading blank lines end the record body, and "read"
        /// matches the boundary parameter set in SetResponseContent.
        /// </summary>
        private const string ReadBoundary = "\r\n\r\n--read\r\n";

        private readonly ManualResetEvent m_disconnectedWaitHandle;

        private readonly static byte[] ReadBoundaryBytes = Encoding.UTF8.GetBytes(ReadBoundary);

        /// <summary>
        /// Makes a second Dispose call a no-op, and makes SetResponseContent refuse to run after
        /// disposal.
        /// </summary>
        private bool m_disposed;

        /// <summary>
        /// Stays null until the push callback runs. It is assigned on a thread-pool thread and read
        /// by WriteAsync without any locking.
        /// </summary>
        private Stream m_outputStream;

        public bool DiscardImages { get; set; }

        public bool CropLprImage { get; set; }

        public ReadStreamer()
        {
            this.m_disconnectedWaitHandle = new ManualResetEvent(false);
        }

        public void Dispose()
        {
            if (this.m_disposed)
            {
                return;
            }

            this.m_outputStream?.Dispose();
            this.m_disconnectedWaitHandle.Dispose();

            this.m_disposed = true;
        }

        public void SetResponseContent(HttpResponseMessage responseMessage)
        {
            if (this.m_disposed)
            {
                throw new ObjectDisposedException(this.GetType().Name, "The instance has been disposed and therefore will not stream reads anymore.");
            }

            if (responseMessage == null)
            {
                throw new ArgumentNullException(nameof(responseMessage), "The response message instance has not been specified.");
            }

            // This declared type is replaced with "text/json" once the callback starts streaming.
            MediaTypeHeaderValue mediaType = new MediaTypeHeaderValue("multipart/text");
            mediaType.Parameters.Add(new NameValueHeaderValue("boundary", "read"));
            responseMessage.Content = new PushStreamContent(this.OnStreamAvailableAync, mediaType);
        }

        public async Task<bool> WriteAsync(byte[] boundaryHeaderBytes, byte[] plateBytes)
        {
            bool succeeded = false;
            // A write made before the client stream exists is reported as success rather than as a
            // disconnect.
            if (this.m_outputStream == null)
            {
                return true;
            }

            if (boundaryHeaderBytes == null)
            {
                throw new ArgumentNullException(nameof(boundaryHeaderBytes), "The bytes for the header has not been specified.");
            }

            if (plateBytes == null)
            {
                throw new ArgumentNullException(nameof(plateBytes), "The bytes for the plate has not been specified.");
            }

            // The header, plate and boundary are flushed together so the client receives each
            // record as soon as it is written.
            try
            {
                await this.m_outputStream.WriteAsync(boundaryHeaderBytes, 0, boundaryHeaderBytes.Length);
                await this.m_outputStream.WriteAsync(plateBytes, 0, plateBytes.Length);
                await this.m_outputStream.WriteAsync(ReadStreamer.ReadBoundaryBytes, 0, ReadStreamer.ReadBoundaryBytes.Length);

                await this.m_outputStream.FlushAsync();
                succeeded = true;
            }
            catch (ObjectDisposedException)
            {
            }
            catch (HttpException exception)
            {
                // Only this error code is traced as a normal hang-up at verbose level; any other
                // HTTP error is traced as an error.
                if (exception.ErrorCode == unchecked((int)0x800704CD)) // ERROR_CONNECTION_INVALID
                {
                    Logger.Current.TraceEvent(TraceEventType.Verbose, 0, $"{nameof(ReadStreamer)}: The remote host has closed the connection.");
                }
                else
                {
                    Logger.Current.TraceEvent(TraceEventType.Error, 0, exception.ToString());
                }
            }
            catch(Exception exception)
            {
                Logger.Current.TraceEvent(TraceEventType.Error, 0, exception.ToString());
            }
            finally
            {
                // Every failure path, including the swallowed exceptions, sets the event so the
                // blocked callback can return. The event is manual-reset, so it stays set and
                // later failures change nothing.
                if (!succeeded)
                {
                    this.m_disconnectedWaitHandle.Set();
                }
            }

            return succeeded;
        }

        private async Task OnStreamAvailableAync(Stream outputStream, HttpContent httpContent, TransportContext transportContext)
        {
            // Task.Run keeps the blocking WaitOne off the caller's thread. The returned task stays
            // incomplete for as long as the connection is held.
            await Task.Run(() =>
            {
                // Overrides the multipart/text type set in SetResponseContent.
                httpContent.Headers.ContentType = new MediaTypeHeaderValue("text/json");
                this.m_outputStream = outputStream;

                try
                {
                    // Hold the connection alive by waiting for the remote host to close the connection.
                    // This will throw an ObjectDisposedException when the instance is disposed by reader's manager.
                    // Any other spurious signal to the wait handle are also ignored.
                    this.m_disconnectedWaitHandle.WaitOne();
                }
                catch (ObjectDisposedException)
                {
                }
            });
        }
    }
}
