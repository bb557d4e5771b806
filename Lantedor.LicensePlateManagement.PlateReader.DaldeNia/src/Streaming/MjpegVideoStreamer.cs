using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Lantedor.LicensePlateManagement.Sharp.Common.DaldeNia.Entities;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Imaging;
using QualaZo.Common.Objects.PlateReader.Interface;

namespace Lantedor.LicensePlateManagement.PlateReader.DaldeNia.Streaming
{
    /// <summary>
    /// Sends a video input's frames to a client as an MJPEG stream (multipart/x-mixed-replace, one
    /// JPEG a part) at the asked frame rate, the input's maximum when none or a higher one is asked.
    /// </summary>
    public class MjpegVideoStreamer
    {
        private readonly IVideoInput m_videoInput;
        private readonly int m_frameRate;

        public MjpegVideoStreamer(IVideoInput videoInput, int frameRate)
        {
            m_videoInput = videoInput;
            m_frameRate = frameRate <= 0 || frameRate > videoInput.MaxFrameRate ? videoInput.MaxFrameRate : frameRate;
            VideoAggregator = new VideoAggregator();
        }

        /// <summary>
        /// Raised once the stream has ended (client gone or request aborted).
        /// </summary>
        public event EventHandler StreamClosed;

        public VideoAggregator VideoAggregator { get; }

        public void OnStreamAvailable(Stream outputStream, CancellationToken requestAborted)
        {
            var period = TimeSpan.FromSeconds(1.0 / Math.Max(1, m_frameRate));
            try
            {
                using (var imageCompressor = new ImageCompressor())
                {
                    var stopwatch = new Stopwatch();
                    while (!requestAborted.IsCancellationRequested)
                    {
                        stopwatch.Restart();
                        var image = new RawImage();
                        m_videoInput.GetImage(image, imageCompressor);
                        if (image.IsCompressed && image.Data != null)
                        {
                            VideoAggregator.WriteFrame(outputStream, image.Data);
                        }

                        var wait = period - stopwatch.Elapsed;
                        if (wait > TimeSpan.Zero && requestAborted.WaitHandle.WaitOne(wait))
                        {
                            break;
                        }
                    }
                }
            }
            catch (IOException)
            {
                // The client closed the connection.
            }
            catch (ObjectDisposedException)
            {
                // The response stream was closed with the connection.
            }
            finally
            {
                outputStream.Close();
                StreamClosed?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Puts JPEG frames into the parts of a multipart/x-mixed-replace body.
    /// </summary>
    public class VideoAggregator
    {
        public string MultipartBoundary { get; } = "mjpegframe";

        public void WriteFrame(Stream outputStream, byte[] jpeg)
        {
            var header = Encoding.ASCII.GetBytes($"--{MultipartBoundary}\r\nContent-Type: image/jpeg\r\nContent-Length: {jpeg.Length}\r\n\r\n");
            outputStream.Write(header, 0, header.Length);
            outputStream.Write(jpeg, 0, jpeg.Length);
            outputStream.Write(Encoding.ASCII.GetBytes("\r\n"), 0, 2);
            outputStream.Flush();
        }
    }
}
