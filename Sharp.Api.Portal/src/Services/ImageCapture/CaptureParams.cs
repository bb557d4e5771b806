namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Services.ImageCapture
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Threading;
    using Sharp.Common.Entities;

    /// <summary>
    /// Represents the parameters for image capturing.
    /// </summary>
    internal class CaptureParams
    {
        /// <summary>
        /// List of camera names.
        /// </summary>
        public readonly List<string> CameraNames;

        /// <summary>
        /// Image types.
        /// </summary>
        public readonly ImageFeedType FeedType;

        /// <summary>
        /// Duration of the recording.
        /// </summary>
        public readonly TimeSpan MinutesToRecord;

        /// <summary>
        /// Request time.
        /// </summary>
        public readonly DateTime Requested;

        /// <summary>
        /// Unique key for identifying capture parameters.
        /// </summary>
        public readonly string Token;

        /// <summary>
        /// Number of grabbed bytes.
        /// </summary>
        public long GrabbedBytes;

        /// <summary>
        /// Nummber of grabbed images.
        /// </summary>
        public long GrabbedImagesCount;

        /// <summary>
        /// Output stream for the request.
        /// </summary>
        public Stream OutputStream { get; private set; }

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="cameraNames">List of camera names. Can be null or empty for any source.</param>
        /// <param name="feedType">Feed types to receive.</param>
        /// <param name="minutesToRecord">Minutes of capture.</param>
        /// <param name="manager">Reference to the ImageCaptureManager.</param>
        public CaptureParams(IList<string> cameraNames, ImageFeedType feedType, long minutesToRecord,
            ImageCaptureManager manager)
        {
            m_manager = manager;
            DateTime now = DateTime.UtcNow;
            Token = "ImageCapture_" +
                string.Format("{0:0000}_{1:00}_{2:00}-{3:00}_{4:00}_{5:00}.{6}.zip",
                    now.Year, now.Month, now.Day,
                    now.Hour, now.Minute, now.Second, Interlocked.Increment(ref s_index) - 1);
            Requested = DateTime.UtcNow;
            CameraNames = cameraNames != null ? cameraNames.ToList() : new List<string>();
            FeedType = feedType;
            // Convert minutes as double to TimeSpan object.
            MinutesToRecord = TimeSpan.FromMinutes(minutesToRecord);
        }

        /// <summary>
        /// Callback from web API indicating that the request is read to process, providing
        /// the ouput stream where result can be captured to.
        /// </summary>
        /// <param name="outputStream">Output stream where the response should be written to.</param>
        /// <param name="httpContent">The HttpContent object.</param>
        /// <param name="transportContext">The TransportContext object.</param>
        public void OnStreamAvailable(Stream outputStream, HttpContent httpContent, TransportContext transportContext)
        {
            if (OutputStream != null)
                // Already processing another request.
                return;

            OutputStream = outputStream;
            try
            {
                m_manager.Start(this);
            }
            catch (Exception)
            {
                OutputStream?.Close();
                OutputStream = null;
            }
        }
        
        public void StopImageCapture()
        {
            m_manager.Stop();
            OutputStream?.Close();
            OutputStream = null;
        }

        #region Private fields.

        private static long s_index = 1;
        private readonly ImageCaptureManager m_manager;

        #endregion
    }
}
