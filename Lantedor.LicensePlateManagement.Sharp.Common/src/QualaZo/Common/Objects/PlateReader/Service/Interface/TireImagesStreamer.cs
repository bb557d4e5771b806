/*
 * Streams tire images from one camera of a local plate reader to a connected client on a dedicated
 * background thread. The constructor starts the thread at once, and it waits on
 * m_waitNextStartEvent until Restart supplies a reader, camera and interval and signals it. The
 * thread then runs GrabTireImages until ContinueGrabbingTireImages turns false. m_stoppedEvent is
 * the handshake back: the thread resets it while a grab loop runs and sets it when idle, and Stop
 * blocks on it. Restart, Stop and Exit are serialized by the re-entrant m_commandLock, so Exit and
 * Restart can call Stop while holding it.
 */
using QualaZo.Common.Objects.PlateReader.Interface;
using QualaZo.Common.Utilities.Time;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Time;
using System;
using System.Threading;

namespace QualaZo.Common.Objects.PlateReader.Service.Interface
{
    using Logger = Lantedor.LicensePlateManagement.Logger.Log;

    /// <summary>
    /// A class responsible of requesting and streaming tire images to the client.
    /// </summary>
    public sealed class TireImagesStreamer
    {
        /// <summary>
        /// Gets the name of the camera requested for grabbing tire images
        /// </summary>
        /// <value>The name of the camera.</value>
        public string CameraName { get; private set; }

        /// <summary>
        /// Gets or sets the asociated client
        /// </summary>
        /// <value>The client of the TireImageStreamer.</value>
        public PlateReaderClient Client { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether [continue grabbing tire images].
        /// </summary>
        /// <value><c>true</c> if [continue grabbing tire images]; otherwise, <c>false</c>.</value>
        public bool ContinueGrabbingTireImages { get; set; }

        /// <summary>
        /// Gets the frame interval in ms where we want to grab images
        /// </summary>
        /// <value>The frame interval in ms.</value>
        public int FrameInterval { get; private set; }

        /// <summary>
        /// Gets the plate reader.
        /// </summary>
        /// <value>The plate reader.</value>
        public ILocalPlateReader PlateReader { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether run this instance.
        /// </summary>
        /// <value><c>true</c> if run; otherwise, <c>false</c> .</value>
        public bool Run { get; set; }

        // Event used to signal that this TireStreamer is stopped.
        private readonly ManualResetEvent m_stoppedEvent = new ManualResetEvent(true);

        // Event used to signal that we can try to grab tire images again.
        private readonly AutoResetEvent m_waitNextStartEvent = new AutoResetEvent(false);

        // To lock this object.
        private readonly object m_commandLock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="TireImagesStreamer" /> class.
        /// </summary>
        /// <param name="client">The client.</param>
        public TireImagesStreamer(PlateReaderClient client)
        {
            Run = true;
            ContinueGrabbingTireImages = false;
            Client = client;
            // The thread is a background thread, so it does not keep the process alive; it begins
            // waiting for a Restart as soon as it starts.
            Thread threadTireImages = new Thread(TireImageGrabbingThread)
            {
                Name = "Tire images grabbing",
                Priority = ThreadPriority.BelowNormal,
                IsBackground = true
            };

            threadTireImages.Start();
        }

        /// <summary>
        /// Completely stops all tire images streaming.
        /// </summary>
        public void Exit()
        {
            lock (m_commandLock)
            {
                LogInformation("Received command to completely stop all tire image grabbing.");
                // Run is cleared before Stop, so once the current loop ends the thread leaves its
                // outer loop instead of going back to wait.
                Run = false;
                Stop();
                // Wake the thread if it is idle, so it sees Run cleared and leaves.
                m_waitNextStartEvent.Set();
            }
        }

        /// <summary>
        /// Restarts the specified reader while controling a specific camera.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="cameraName">Name of the camera.</param>
        /// <param name="frameInterval">The frame interval.</param>
        public void Restart(IPlateReader reader, string cameraName, int frameInterval)
        {
            lock (m_commandLock)
            {
                // The running loop is stopped first, so camera, interval and reader are never
                // changed under a loop that is reading them.
                Stop();
                LogInformation(string.Format("Received command to re/start tire image grabbing on camera '{0}' every {1} ms.", cameraName, frameInterval));
                CameraName = cameraName;
                FrameInterval = frameInterval;
                PlateReader = reader as ILocalPlateReader;

                // If the reader is not local the call throws after Stop, leaving grabbing off
                // while CameraName and FrameInterval already hold the new values.
                if (PlateReader == null)
                {
                    throw new InvalidOperationException("Could not find ILocalPlateReader interface");
                }

                ContinueGrabbingTireImages = true;
                m_stoppedEvent.Reset();
                // Because m_waitNextStartEvent is auto-reset, this one Set releases exactly one
                // wait of the grabbing thread.
                m_waitNextStartEvent.Set();
            }
        }

        /// <summary>
        /// Stops the tire image grabbing on the current camera.
        /// </summary>
        public void Stop()
        {
            lock (m_commandLock)
            {
                LogInformation(string.Format("Received command to stop tire image grabbing on current camera ('{0}').", CameraName));

                // Stop the current loop.
                if (ContinueGrabbingTireImages)
                {
                    // When no loop is running the flag is already false and Stop returns without
                    // waiting. Otherwise it blocks, still holding m_commandLock, until the thread
                    // leaves GrabTireImages and sets m_stoppedEvent.
                    ContinueGrabbingTireImages = false;

                    // Wait until it has benefit from this and can re-set the m_stoppedEvent event
                    // and exit successfully.
                    m_stoppedEvent.WaitOne();
                }
            }
        }

        private static void LogInformation(string msg)
        {
            Logger.LogInformation("TireImagesStreamer", msg);
        }

        private static void LogWarning(string msg, Exception ex)
        {
            Logger.LogWarning("TireImagesStreamer", msg, ex);
        }

        // Grabs the tire images.
        private void GrabTireImages()
        {
            try
            {
                bool isClockJustSynchronized = true;
                // nextFrameTime is the timestamp requested from the camera; it starts at the
                // current time and then moves one FrameInterval past each delivered frame.
                DateTime nextFrameTime = QuickDateTime.Now;
                DateTime previousTimestamp = DateTime.MinValue;
                // One RawImage instance is reused for every request and filled through the ref
                // argument.
                var tireImage = new RawImage();

                if (!ClockSynchronization.Instance.IsClockSynchronized)
                {
                    LogInformation(string.Format("Tire grabbing on camera '{0}' was turned ON, but it will be paused until local clock is synchronized.", CameraName));
                }
                else
                {
                    LogInformation(string.Format("Tire grabbing on camera '{0}' was turned ON and will start now (local clock is synchronized).", CameraName));
                }

                string currentCamera;

                // Continue grabbing tire images until we receive a stop command or
                // until the running event is set.
                string cameraName = currentCamera = CameraName;

                while (ContinueGrabbingTireImages)
                {
                    // CameraName is read on every pass, so a change is picked up without
                    // restarting the loop; the change itself is only logged.
                    cameraName = CameraName;

                    var camera = PlateReader.GetCamera(cameraName);
                    if (currentCamera != cameraName)
                    {
                        LogInformation(string.Format("Target camera was changed to '{0}' while grabbing for '{1}'. Resychronizing.", cameraName, currentCamera));
                        currentCamera = cameraName;
                    }

                    if (!ClockSynchronization.Instance.IsClockSynchronized)
                    {
                        Thread.Sleep(15); // Clock not yet synced.
                        // While the clock is unsynchronized the loop polls every 15 ms. The flag
                        // makes the requested time restart from the current clock once sync
                        // returns, instead of continuing from a timestamp taken on the old clock.
                        isClockJustSynchronized = true;
                        continue;
                    }

                    // Thread just started and time was synced. Reset the timestamp we use to compare against.
                    if (isClockJustSynchronized)
                    {
                        isClockJustSynchronized = false;
                        LogInformation(string.Format("Tire image grabbing on camera '{0}' will proceed now that time is synchronized.", cameraName));
                        nextFrameTime = QuickDateTime.Now; // Always synchronized here.
                    }

                    // Request a new image.
                    bool foundNewImage = camera.GetNewLastImage(cameraName, ref tireImage, nextFrameTime);
                    // Nothing is sent when no frame is found or when the frame repeats the
                    // previous timestamp; both cases poll again after 15 ms with the same
                    // requested time.
                    if (!foundNewImage) // Didn't find a suitable image.
                    {
                        Thread.Sleep(15);
                    }
                    else if (tireImage.TimeStamp == previousTimestamp) // We got the same frame again.
                    {
                        Thread.Sleep(15);
                    }
                    else
                    {
                        // We got that image.
                        TimeSpan abs = tireImage.TimeStamp.Subtract(nextFrameTime).Duration();
                        // A gap over 500 ms between the requested and received timestamps is only
                        // logged; the frame is still sent.
                        if (abs.TotalMilliseconds > 500)
                        {
                            LogWarning(string.Format("Unexpectedly large time difference ({0} ms) between requested ({1}) and received ({2}) image timestamps (has clock been adjusted?).",
                                (long)abs.TotalMilliseconds,
                                nextFrameTime.ToString("HH:mm:ss.fff"),
                                tireImage.TimeStamp.ToString("HH:mm:ss.fff")), null);
                        }

                        previousTimestamp = tireImage.TimeStamp;

                        // Send the raw image.
                        TireRawImage image = DataMapper.ConvertRawImageToTireRawImage(tireImage);
                        image.CameraName = cameraName;

                        // The callback is started asynchronously with no completion callback or
                        // state, so the loop does not wait for the client to take the image.
                        Client.Callback.BeginOnNewTireImageReceived(image, null, null);

                        // Pacing follows the frames' own timestamps: a frame stamped 12:00:00.200
                        // with a FrameInterval of 500 makes the next request for 12:00:00.700.
                        nextFrameTime = tireImage.TimeStamp.AddMilliseconds(FrameInterval);
                    }
                }

                LogInformation(string.Format("Tire image grabbing loop on camera '{0}' is terminated.", currentCamera));
            }
            catch (Exception ex)
            {
                // Any exception ends this grab loop, and the thread returns to waiting for the
                // next Restart.
                LogWarning("Error while grabbing tire images. Grabbing will proceed upon next client connection.", ex);
            }
        }

        // Contains the code executed by the thread that will continuously
        // grab tire images.
        private void TireImageGrabbingThread()
        {
            LogInformation("TireImageGrabbing thread is starting");

            // Continue running the thread until the Stop command is received.
            while (Run)
            {
                m_waitNextStartEvent.WaitOne();
                if (ContinueGrabbingTireImages)
                {
                    // Reset before grabbing, so a Stop issued during the loop blocks until
                    // GrabTireImages returns.
                    m_stoppedEvent.Reset();
                    GrabTireImages();
                }

                // Setting m_stoppedEvent once the pass ends is what releases a Stop that is
                // waiting on a loop that just ended.
                m_stoppedEvent.Set();
            }

            // In case the main thread is still waiting for an answer from this
            // thread, set the event.
            m_stoppedEvent.Set();
            LogInformation("TireImageGrabbing thread is exiting");
        }
    }
}
