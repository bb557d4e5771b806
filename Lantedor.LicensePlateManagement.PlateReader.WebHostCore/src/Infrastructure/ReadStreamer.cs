/*
 * Streams license plate reads to one HTTP client over a long-lived push response.
 * SetResponseContent hands OnStreamAvailable to a PushStreamResult; that callback stores the
 * stream it receives in m_outputStream and blocks until the request is aborted or a write fails.
 * WriteAsync writes one read as header bytes, plate bytes and a boundary, then flushes. It returns
 * false while no stream is attached. A failed write signals m_disconnectedWaitHandle, which
 * releases the callback so it disposes and clears the stream.
 */
namespace Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Infrastructure
{
    using System;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Sharp.Common.IntegrationApi;
    using Sharp.Common.Streaming;

    /// <summary>
    /// Represents a consumer of a continuous stream of license plate data.
    /// </summary>
    public sealed class ReadStreamer : IReadStreamer, IDisposable
    {
        /// <summary>
        /// Written after every plate payload, so each read ends with a blank line followed by a
        /// "--read" delimiter line.
        /// </summary>
        private const string ReadBoundary = "\r\n\r\n--read\r\n";

        private static readonly byte[] ReadBoundaryBytes = System.Text.Encoding.UTF8.GetBytes(ReadBoundary);

        /// <summary>
        /// Set by WriteAsync when a write fails. Nothing here resets it, so once it is set, any
        /// later OnStreamAvailable wait returns at once.
        /// </summary>
        private readonly ManualResetEvent m_disconnectedWaitHandle;

        private bool m_disposed;

        private Stream m_outputStream;

        public bool CropLprImage { get; set; }

        public bool DiscardImages { get; set; }

        public ReadStreamer()
            : base()
        {
            m_disconnectedWaitHandle = new ManualResetEvent(false);
        }

        public void Dispose()
        {
            if (m_disposed)
            {
                return;
            }

            m_outputStream?.Dispose();
            m_disconnectedWaitHandle.Dispose();

            m_disposed = true;
        }

        /// <exception cref="ObjectDisposedException"></exception>
        public IActionResult SetResponseContent(HttpContext httpContext)
        {
            if (m_disposed)
            {
                throw new ObjectDisposedException(GetType().Name, "The instance has been disposed and therefore will not stream reads anymore.");
            }

            if (httpContext == null)
            {
                throw new ArgumentNullException(nameof(httpContext), "The httpContext instance has not been specified.");
            }

            httpContext.Response.ContentType = "text/json";
            // The request's abort token is passed along so the stream callback can stop waiting
            // when the client goes away.
            return new PushStreamResult(OnStreamAvailable, "text/event-stream", httpContext.RequestAborted);
        }

        public async Task<bool> WriteAsync(byte[] boundaryHeaderBytes, byte[] plateBytes)
        {
            // Returns false without writing before a stream is attached or after the callback has
            // cleared it. This check runs before the argument null checks.
            if (m_outputStream == null)
            {
                return false;
            }

            if (boundaryHeaderBytes == null)
            {
                throw new ArgumentNullException(nameof(boundaryHeaderBytes), "The bytes for the header has not been specified.");
            }

            if (plateBytes == null)
            {
                throw new ArgumentNullException(nameof(plateBytes), "The bytes for the plate has not been specified.");
            }

            var succeeded = false;
            // Any exception from the writes or the flush is logged, not rethrown. The finally
            // block then signals the disconnected handle so OnStreamAvailable stops waiting and
            // disposes the stream, and the caller gets false.
            try
            {
                await m_outputStream.WriteAsync(boundaryHeaderBytes, 0, boundaryHeaderBytes.Length);
                await m_outputStream.WriteAsync(plateBytes, 0, plateBytes.Length);
                await m_outputStream.WriteAsync(ReadBoundaryBytes, 0, ReadBoundaryBytes.Length);
                await m_outputStream.FlushAsync();

                succeeded = true;
            }
            catch (Exception ex)
            {
                Logger.Current.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, ex.ToString());
            }
            finally
            {
                if (!succeeded)
                {
                    m_disconnectedWaitHandle.Set();
                }
            }

            return succeeded;
        }

        private void OnStreamAvailable(Stream stream, CancellationToken requestAborted)
        {
            var waitHandle = requestAborted.WaitHandle;

            m_outputStream = stream;
            // Blocks the calling thread until the client aborts the request or WriteAsync reports
            // a failure. Only then is the stream disposed and set to null, so later WriteAsync
            // calls return false.
            WaitHandle.WaitAny(new[] { waitHandle, m_disconnectedWaitHandle });
            m_outputStream.Dispose();
            m_outputStream = null;
        }
    }
}
