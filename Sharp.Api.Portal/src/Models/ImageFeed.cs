/*
 * Pushes camera frames and plate-read details to one subscriber transport along two paths: a
 * one-shot timer that re-arms itself to pull the latest plate or image for each subscribed camera,
 * and the manager's best-plate event, which pushes a read as soon as it occurs. Both paths build a
 * map from camera name to plate. FillPlateInfo turns each entry into an ImageFeedInfo, and the
 * images are then compressed, given frame-rate figures and handed to Transport. The subscription
 * map m_cameraFeeds is the shared state, and every send runs while it is locked, so timer and
 * event packets never interleave. UpdateSubscription must be called to arm the timer, and a failed
 * send removes the cameras involved from the map.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Diagnostics;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Transport;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;
using Lantedor.Geometry;
using QualaZo.LPR.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Models
{
    using Logger = Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Diagnostics.Logger;
    internal class ImageFeed : IImageFeed
    {
        #region Private Variables

        /// <summary>
        /// Target period in milliseconds between timer pulls after a tick that sent images.
        /// OnRefreshImageFeed subtracts the tick's own duration and a further 16 ms before
        /// re-arming.
        /// </summary>
        private const int RefreshImageInterval = 66;
        /// <summary>
        /// Shorter period used after a tick that found nothing to send, so the feed polls again
        /// sooner once plates or images appear.
        /// </summary>
        private const int RefreshImageIntervalAfterNoSend = 30;
        /// <summary>
        /// The timer is always armed with a due time and an infinite period. OnRefreshImageFeed
        /// disarms it on entry and re-arms it at the end, so the next tick is scheduled from the
        /// end of the current one.
        /// </summary>
        private readonly Timer m_feedTimer; // Default: 66 means 15 images will be processed in each second.
        private readonly IPlateReaderManager m_plateReaderManager;
        /// <summary>
        /// Set by StopFeeds. While it is true, PrepareAndSendSubscriptionPacket returns before
        /// sending, but the timer keeps running and plates keep being pulled.
        /// </summary>
        private bool m_feedStopped;

        /// <summary>
        /// Count of non-null best plates received, wrapping to zero at long.MaxValue. Every packet
        /// carries its current value as BestReadCount.
        /// </summary>
        private long m_bestReadCount;
        private readonly object m_bestReadCounterMutex = new object();

        /// <summary>
        /// Latest best-read text per LPR camera, written by OnBestPlateChanged and read by
        /// GetCameraBestRead. The dictionary object serves as its own lock.
        /// </summary>
        private readonly Dictionary<string, string> m_lastBestReadPerLprCamera = new Dictionary<string, string>();
        /// <summary>
        /// Subscription map from camera name to the requested feed types. Cameras whose name
        /// contains "lpr" in any case are treated as LPR cameras and all others as context cameras.
        /// Entries equal to ImageFeedType.None are never kept.
        /// </summary>
        private readonly Dictionary<string, ImageFeedType> m_cameraFeeds = new Dictionary<string, ImageFeedType>();
        private readonly FramePerSecondCounter m_fpsCounter = new FramePerSecondCounter();
        private readonly Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Imaging.ImageCompressor m_imageCompressor
            = new Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Imaging.ImageCompressor();

        /// <summary>
        /// Plate objects cached per camera name and reused on every timer tick, so the plate reader
        /// refills the same instances instead of new ones being made for each frame. Only
        /// SelectLicensePlates touches it, and only under the m_cameraFeeds lock.
        /// </summary>
        private readonly Dictionary<string,ILicensePlate> m_licensePlates = new Dictionary<string, ILicensePlate>();

        private bool m_disposed;

        #endregion Private Variables

        /// <summary>
        /// A client access to the Image Feed Service
        /// </summary>
        public IImageFeedTransport Transport { get; private set; }

        /// <summary>
        /// Gets and sets the best read per second counter.
        /// </summary>
        public long BestReadCounter
        {
            get
            {
                // OnBestPlateChanged reads and writes through this property while already holding
                // the same mutex. The lock is re-entrant, so this does not block.
                lock (m_bestReadCounterMutex)
                {
                    return m_bestReadCount;
                }
            }
            set
            {
                lock (m_bestReadCounterMutex)
                {
                    m_bestReadCount = value;
                }
            }
        }

        private string m_filterAccordingToExposureInfoExtra;

        /// <summary>
        /// Static, so the packet number is shared by every ImageFeed instance in the process.
        /// PrepareImagesForTransfer increments it once per packet.
        /// </summary>
        private static long s_imageCount;
        /// <summary>
        /// When true, LPR frames are sent as PNG instead of JPEG. Context frames are always JPEG.
        /// </summary>
        private bool m_useLosslessCompressionOnLpr;

        #region Contructors

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="plateReaderManager"></param>
        public ImageFeed(IPlateReaderManager plateReaderManager)
        {
            m_plateReaderManager = plateReaderManager;
            // Created disarmed. Nothing is pulled until UpdateSubscription arms the timer with at
            // least one subscribed camera.
            m_feedTimer = new Timer(OnRefreshImageFeed, null, Timeout.Infinite, Timeout.Infinite);

            try
            {
                // Seeds the counter from the manager. Any exception leaves the counter at zero
                // instead of failing construction.
                BestReadCounter = plateReaderManager.SetupBestPlatePerSecondCounter();
            }
            catch (Exception)
            {
                BestReadCounter = 0;
            }

            if (m_plateReaderManager != null)
            {
                // Event-driven path: each best plate is pushed at once to cameras subscribed to
                // Event feeds, independent of the timer.
                m_plateReaderManager.AsyncBestPlateChanged += OnBestPlateChanged;
            }
        }

        #endregion Contructors

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~ImageFeed()
        {
            Dispose(false);
        }

        void Dispose(bool disposing)
        {
            // Calls from the finalizer do nothing, so the timer, event handler, compressor and
            // transport are released only by an explicit Dispose.
            if (m_disposed) return;
            if (!disposing) return; 

            lock (m_feedTimer)
            {
                if (m_feedTimer != null)
                {
                    // Disarm before disposing so no further ticks are scheduled. This is the same
                    // lock that OnRefreshImageFeed and UpdateSubscription take around Change.
                    m_feedTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    m_feedTimer.Dispose();
                }
            }

            // The handler is removed only when the manager currently has a plate reader.
            if (m_plateReaderManager.PlateReader != null)
            {
                m_plateReaderManager.AsyncBestPlateChanged -= OnBestPlateChanged;
            }

            m_imageCompressor?.Dispose();

            // The transport comes in through UpdateSubscription but is disposed here, so the feed
            // owns it once adopted.
            Transport?.Dispose();

            m_disposed = true;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Handles a best read. It bumps the shared counter and records the read for its LPR
        /// camera. If that camera is subscribed, it sends an Event packet with the plate, plus a
        /// copy for the paired context camera when that camera is also subscribed.
        /// </summary>
        private void OnBestPlateChanged(ILicensePlate bestPlate)
        {
            if (bestPlate == null)
            {
                return;
            }

            lock (m_bestReadCounterMutex)
            {
                // Pre-increment through the property. On reaching long.MaxValue the count wraps to
                // zero, so it stays non-negative.
                if (++BestReadCounter == long.MaxValue)
                    BestReadCounter = 0;
            }

            lock (m_lastBestReadPerLprCamera)
            {
                // Only the most recent read per camera is kept, and later reads overwrite earlier
                // ones.
                if (m_lastBestReadPerLprCamera.ContainsKey(bestPlate.LprCameraName))
                {
                    m_lastBestReadPerLprCamera[bestPlate.LprCameraName] = bestPlate.LprRead;
                }
                else
                {
                    m_lastBestReadPerLprCamera.Add(bestPlate.LprCameraName, bestPlate.LprRead);
                }
            }

            String lprCameraName;

            lock (m_cameraFeeds)
            {
                lprCameraName = bestPlate.LprCameraName;
                // No packet is sent unless the LPR camera itself is subscribed, so a subscription
                // on the context camera alone receives no event.
                if (!m_cameraFeeds.ContainsKey(lprCameraName))
                {
                    return;
                }

                var licensePlate = new Dictionary<string, ILicensePlate> { { lprCameraName, bestPlate } };
                // This pairing rule is shared with SelectLicensePlates: the context camera is
                // named like the LPR camera with "Lpr" replaced by "Context", so "Lpr2" pairs with
                // "Context2". Replace is case-sensitive, so only this exact casing pairs.
                var contextCameraName = lprCameraName.Replace("Lpr", "Context");
                if (m_cameraFeeds.ContainsKey(contextCameraName))
                {
                    // The clone loses its LPR name and images, so FillPlateInfo, called for it
                    // with isLpr false, reports only the context camera and context image.
                    var associatedContextLicensePlate = bestPlate.Clone();
                    associatedContextLicensePlate.ContextCameraName = contextCameraName;
                    associatedContextLicensePlate.LprCameraName = null;
                    associatedContextLicensePlate.LprSubImage = null;
                    associatedContextLicensePlate.LprImage = null;
                    associatedContextLicensePlate.ContextImage = bestPlate.ContextImage;

                    licensePlate.Add(contextCameraName, associatedContextLicensePlate);
                }

                // Sent while m_cameraFeeds is held, so the packet reflects the subscription map as
                // it stands and cannot interleave with a timer tick.
                PrepareAndSendSubscriptionPacket(licensePlate, ImageFeedType.BestReads);
            }
        }

        /// <summary>
        /// pulls 15 images per second.
        /// </summary>
        /// <param name="state">Not usable based on windows implementation. It calls the method with null.</param>
        void OnRefreshImageFeed(object state)
        {
            try
            {
                lock (m_feedTimer)
                {
                    // Disarm first so the timer does not fire again while this tick is still
                    // collecting and sending frames.
                    m_feedTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }

                var start = Environment.TickCount;

                var wereImagesSent = false;
                lock (m_cameraFeeds)
                {
                    // Pulls the current plate for every LPR camera and the last frame for each
                    // unpaired context camera. This happens even while feeds are stopped.
                    var feedPlates = SelectLicensePlates();

                    if (feedPlates.Count > 0)
                    {
                        PrepareAndSendSubscriptionPacket(feedPlates, ImageFeedType.LiveImages);
                        wereImagesSent = true;
                    }
                }

                var diagDuration = Environment.TickCount - start;
                var refreshImageInterval = wereImagesSent ? RefreshImageInterval : RefreshImageIntervalAfterNoSend;
                // The wait is the target period minus the tick's duration and another 16 ms. If
                // images were sent and the tick took 20 ms, the wait is 66 - 20 - 16 = 30 ms. If
                // nothing was sent in 5 ms, it is 30 - 5 - 16 = 9 ms. A 60 ms send gives a
                // negative value, which is clamped to 0 so the next tick is immediate.
                var delta = refreshImageInterval - diagDuration - 16;

                var sleep = delta > 0 ? delta : 0;

                lock (m_feedTimer)
                {
                    // Re-arm only while something is subscribed. Once the map is empty the timer
                    // stays idle until UpdateSubscription arms it again.
                    if (m_cameraFeeds.Any())
                    {
                        m_feedTimer.Change(sleep, Timeout.Infinite);
                    }
                }
            }
            catch (InvalidOperationException)
            {
                // This can happen when we shut down the server while a feed is being sent, or
                // when the feed is disposed while a tick is queued (ObjectDisposedException).
                // Nothing to do here. We just bail out because we're shutting down
                // anyway.
            }
        }

        #endregion Private Methods

        #region Public Methods

        /// <summary>
        /// Called to restart any feeds that had been started but stopped for performance reasons.
        /// </summary>
        public void RestartFeeds()
        {
            // Only clears the flag. The timer was never stopped, so the next tick resumes sending.
            m_feedStopped = false;
        }

        /// <summary>
        /// Called to stop any image feeds temporarily for performance reasons.
        /// </summary>
        public void StopFeeds()
        {
            m_feedStopped = true;
        }

        /// <summary>
        /// Called to cancel all image feed subscription.
        /// </summary>
        public void UnsubscribeFromAllImageFeeds()
        {
            lock (m_cameraFeeds)
            {
                // Clearing the map also ends the timer loop, because OnRefreshImageFeed re-arms
                // only while entries remain.
                m_cameraFeeds.Clear();
            }

            // If we are not sending any more images no point continuing to compute an FPS
            m_fpsCounter.ResetFramesPerSecondCounters();
        }

        /// <summary>
        /// Called to update image feed subscriptions.
        /// </summary>
        public void UpdateSubscription(IDictionary<String, ImageFeedType> cameraFeeds,
            bool useLosslessCompression, String filterAccordingToExposureInfoExtra, IImageFeedTransport transport = null)
        {
            // Replaces rather than merges: the timer is disarmed and every existing subscription
            // dropped before the new entries are added.
            lock (m_feedTimer)
            {
                m_feedTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }

            UnsubscribeFromAllImageFeeds();

            if (transport != null)
            {
                // A null transport keeps the previous one, so a caller can change subscriptions
                // without supplying the transport again.
                Transport = transport;
            }

            lock (m_cameraFeeds)
            {
                foreach (KeyValuePair<String, ImageFeedType> pair in cameraFeeds)
                {
                    // Entries asking for None are skipped, so passing None simply leaves a camera
                    // out.
                    if (pair.Value != ImageFeedType.None)
                    {
                        Logger.Current.TraceInformation("Received subscription for camera '{0}' to: {1}", pair.Key, pair.Value);

                        if (m_cameraFeeds.ContainsKey(pair.Key))
                        {
                            m_cameraFeeds[pair.Key] = pair.Value;
                        }
                        else
                        {
                            m_cameraFeeds.Add(pair.Key, pair.Value);
                        }
                    }
                }

                m_useLosslessCompressionOnLpr = useLosslessCompression;
                m_filterAccordingToExposureInfoExtra = filterAccordingToExposureInfoExtra;

                // With no subscribed camera the method returns with the timer still disarmed.
                if (!m_cameraFeeds.Any()) return;
            }

            lock (m_feedTimer)
            {
                // The first tick comes after the normal period. From then on OnRefreshImageFeed
                // re-arms itself.
                m_feedTimer.Change(RefreshImageInterval, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Copies a plate's details into feedInfo for one camera. isLpr selects which name, focus
        /// quality and best read apply: for a context camera BestRead is empty and focus comes from
        /// ContextImage. Returns without touching feedInfo when either argument is null or the
        /// manager has no plate reader.
        /// </summary>
        private void FillPlateInfo(ILicensePlate licensePlate, bool isLpr, ref ImageFeedInfo feedInfo)
        {
            if (feedInfo == null || licensePlate == null || m_plateReaderManager.PlateReader == null)
            {
                return;
            }

            feedInfo.BestRead = isLpr ? GetCameraBestRead(licensePlate.LprCameraName) : String.Empty;
            feedInfo.BestReadCount = BestReadCounter;
            feedInfo.CameraName = isLpr ? licensePlate.LprCameraName : licensePlate.ContextCameraName;
            feedInfo.IsLprCamera = isLpr;
            feedInfo.Timestamp = licensePlate.TimeStamp;
            feedInfo.LprRead = licensePlate.LprRead;
            feedInfo.SourceUrl = licensePlate.SourceUrl;

            feedInfo.Left = licensePlate.Left;
            feedInfo.Right = licensePlate.Right;
            feedInfo.Top = licensePlate.Top;
            feedInfo.Bottom = licensePlate.Bottom;

            // Context boundary corners are cast to int, which truncates any fraction. P1 gives
            // left and top, and P2 gives right and bottom.
            feedInfo.ContextLeft = (int)licensePlate.ContextBoundary.P1.X;
            feedInfo.ContextRight = (int)licensePlate.ContextBoundary.P2.X;
            feedInfo.ContextTop = (int)licensePlate.ContextBoundary.P1.Y;
            feedInfo.ContextBottom = (int)licensePlate.ContextBoundary.P2.Y;

            feedInfo.TimeSpan = licensePlate.TimeSpan;

            // Always a fresh list. It stays empty for context cameras and for LPR frames without a
            // read or corner points.
            feedInfo.ThumbnailPoints = new List<Point2D>();
            feedInfo.FocusQuality = isLpr ? licensePlate.FocusQuality : licensePlate.ContextImage.FocusQuality;

            if (isLpr && licensePlate.LprRead != string.Empty && licensePlate.PlateImageCornersInSourceImage != null)
            {
                foreach (var p in licensePlate.PlateImageCornersInSourceImage)
                {
                    feedInfo.ThumbnailPoints.Add(new Point2D
                    {
                        X = p.X,
                        Y = p.Y
                    });
                }
            }

            if (licensePlate.CustomFieldsDictionary != null)
            {
                // Custom fields are flattened to their string values.
                feedInfo.CustomFields = new Dictionary<string, string>();

                foreach (var kv in licensePlate.CustomFieldsDictionary)
                {
                    feedInfo.CustomFields.Add(kv.Key, kv.Value.Value);
                }

                // "State Name" is moved out of CustomFields into the dedicated State property, so
                // it appears only once in the packet.
                if (feedInfo.CustomFields.TryGetValue("State Name", out string state))
                {
                    feedInfo.State = state;
                    feedInfo.CustomFields.Remove("State Name");
                }

            }
            else
            {
                // A plate without custom fields yields null, not an empty dictionary.
                feedInfo.CustomFields = null;
            }
        }

        /// <summary>
        /// Get the best read for the lpr camera.
        /// </summary>
        /// <param name="cameraName"></param>
        /// <returns></returns>
        private string GetCameraBestRead(string cameraName)
        {
            // Stays empty when the name is null or empty, or when no best read has been recorded
            // for the camera yet.
            var bestRead = string.Empty;

            if (!string.IsNullOrEmpty(cameraName))
            {
                lock (m_lastBestReadPerLprCamera)
                {
                    if (m_lastBestReadPerLprCamera.ContainsKey(cameraName))
                    {
                        bestRead = m_lastBestReadPerLprCamera[cameraName];
                    }
                }
            }

            return bestRead;
        }

        /// <summary>
        /// Completes each packet entry in place with frame-rate figures, compressed image bytes,
        /// size, format and the shared packet number. It returns the dictionary's keys as a list,
        /// the same objects the caller still maps to their plates.
        /// </summary>
        private List<ImageFeedInfo> PrepareImagesForTransfer(Dictionary<ImageFeedInfo, ILicensePlate> imageFeeds)
        {
            // One number per call, not per image, so every entry in the same packet shares the
            // same ImageCount.
            var imageCount = Interlocked.Increment(ref s_imageCount);

            foreach (var imageFeedInfoAndPayload in imageFeeds)
            {
                var imageFeedInfo = imageFeedInfoAndPayload.Key;
                var imageFeedPayload = imageFeedInfoAndPayload.Value;

                UpdateFramesPerSecondInfo(ref imageFeedInfo);

                RawImage sendingImage = null;
                if (imageFeedInfo.FeedType != ImageFeedType.None)
                {
                    if (imageFeedInfo.IsLprCamera)
                    {
                        if (imageFeedPayload.LprImage != null)
                        {
                            // Compress is asked for PNG or JPEG on the LPR image. When it returns
                            // false, the entry is sent without image bytes.
                            var format = m_useLosslessCompressionOnLpr
                                ? RawImage.CompressedImageFormatType.Png
                                : RawImage.CompressedImageFormatType.Jpeg;
                            if (imageFeedPayload.LprImage.Compress(format, m_imageCompressor))
                            {
                                sendingImage = imageFeedPayload.LprImage;
                            }
                        }
                        else
                        {
                            Logger.Current.TraceEvent(TraceEventType.Warning, 0, "SendSubscribedFeed: LprImage is null.");
                        }
                    }
                    else if (imageFeedPayload.ContextImage != null && imageFeedPayload.ContextImage.Compress(RawImage.CompressedImageFormatType.Jpeg, m_imageCompressor))
                    {
                        sendingImage = imageFeedPayload.ContextImage;
                    }
                }

                imageFeedInfo.ImageCount = imageCount;
                // With no compressed image, Image is null and ImageSize is 0, but ImageFormat is
                // still set from the camera kind and compression setting.
                imageFeedInfo.Image = sendingImage?.Data;
                imageFeedInfo.ImageSize = sendingImage?.Size ?? 0;
                imageFeedInfo.ImageFormat = imageFeedInfo.IsLprCamera && m_useLosslessCompressionOnLpr ? "image/png" : "image/jpeg";
            }

            return imageFeeds.Keys.ToList();
        }

        /// <summary>
        /// Builds one packet entry for every subscribed camera whose feed type includes
        /// currentImageFeedType, and sends them together. Each such camera must have an entry in
        /// licensePlates. Exceptions are logged and swallowed, except OutOfMemoryException, which
        /// is rethrown after logging.
        /// </summary>
        private void PrepareAndSendSubscriptionPacket(IDictionary<String, ILicensePlate> licensePlates, ImageFeedType currentImageFeedType)
        {
            try
            {
                if (m_cameraFeeds == null || m_cameraFeeds.Count == 0 || m_feedStopped)
                {
                    return;
                }

                Dictionary<ImageFeedInfo, ILicensePlate> pairs = new Dictionary<ImageFeedInfo, ILicensePlate>();
                ILicensePlate plate = null;

                // ToList iterates over a copy of the entries.
                foreach (KeyValuePair<string, ImageFeedType> pair in m_cameraFeeds.ToList())
                {
                    var cameraName = pair.Key;
                    var feedType = pair.Value;

                    // A camera qualifies when every bit of the current type is set in its
                    // subscription, so a subscription holding both the Image and Event bits
                    // qualifies for either kind of packet.
                    if ((feedType & currentImageFeedType) == currentImageFeedType)
                    {
                        // The same case-insensitive "lpr" rule as in SelectLicensePlates decides
                        // which fields FillPlateInfo uses.
                        bool isLpr = (cameraName.IndexOf("lpr", StringComparison.InvariantCultureIgnoreCase) != -1);
                        var feedInfo = new ImageFeedInfo { FeedType = currentImageFeedType };
                        if (feedInfo.FeedType != ImageFeedType.None)
                        {
                            plate = licensePlates[cameraName];
                            FillPlateInfo(plate, isLpr, ref feedInfo);
                        }
                        else // just prepare the camera's name and best read count for the connection test.
                        {
                            feedInfo.CameraName = cameraName;
                            feedInfo.BestReadCount = BestReadCounter;
                        }

                        pairs.Add(feedInfo, plate);
                    }
                }

                // Sent while the caller still holds the m_cameraFeeds lock.
                SendSubscribedFeed(pairs);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                Logger.Current.TraceInformation("ArgumentOutOfRangeException in PrepareAndSendSubscriptionPacket: " + ex);
            }
            catch (OutOfMemoryException ex)
            {
                Logger.Current.TraceInformation("OutOfMemoryException in PrepareAndSendSubscriptionPacket: " + ex);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Current.TraceInformation("Exception in PrepareAndSendSubscriptionPacket: " + ex);
            }
        }

        /// <summary>
        /// Builds the camera-to-plate map for a timer tick and must run under the m_cameraFeeds
        /// lock. For each LPR camera the reader refreshes its cached plate, which is kept only if
        /// ShouldSendPlate accepts it. A paired context camera receives the LPR plate's context
        /// image and is sent only together with it. Unpaired context cameras get the last camera
        /// frame and are always included. For example, subscriptions Lpr1, Context1 and Context2
        /// yield Lpr1 paired with Context1, and Context2 on its own.
        /// </summary>
        private Dictionary<string, ILicensePlate> SelectLicensePlates()
        {
            var keys = m_cameraFeeds.Keys; // do not need to call ToList(), because all operations are on Dictionary.

            var lprCameras = keys.Where(entry => entry.IndexOf("lpr", StringComparison.InvariantCultureIgnoreCase) != -1).ToList();
            var contextCameras = keys.Where(entry => entry.IndexOf("lpr", StringComparison.InvariantCultureIgnoreCase) == -1).ToList();

            var licensePlates = new Dictionary<string, ILicensePlate>();

            foreach (var lprCamera in lprCameras)
            {
                var lprCam = lprCamera;
                if (!m_licensePlates.ContainsKey(lprCam))
                {
                    m_licensePlates.Add(lprCam, m_plateReaderManager.PlateReader.GetNewLicensePlateFromCameraNames(lprCam, null));
                }

                var lic = m_licensePlates[lprCam];
                // Refills the cached plate in place with the camera's latest read.
                m_plateReaderManager.PlateReader.UpdateLastPlate(lprCamera, lic);

                bool wantSend = ShouldSendPlate(lic);
                if (wantSend)
                {
                    licensePlates.Add(lprCam, lic);
                }

                var associatedContextCameraName = lprCam.Replace("Lpr", "Context");
                // The subscribed name is matched ignoring case, but the cache below is keyed by
                // the replaced name itself.
                var associatedContextCameraFound =
                    contextCameras.FirstOrDefault(entry => string.Equals(entry, associatedContextCameraName, StringComparison.InvariantCultureIgnoreCase));
                if (associatedContextCameraFound != null)
                {                   
                    if (!m_licensePlates.ContainsKey(associatedContextCameraName))
                    {
                        m_licensePlates.Add(associatedContextCameraName, m_plateReaderManager.PlateReader.GetNewLicensePlateFromCameraNames(null, associatedContextCameraFound));
                    }                    

                    var associatedLic = m_licensePlates[associatedContextCameraName];
                    associatedLic.ContextImage = lic.ContextImage;
                    if (wantSend)
                    {
                        licensePlates.Add(associatedContextCameraFound, associatedLic);
                    }
                    
                    // Removed from the standalone list so the paired context camera does not also
                    // get its own last-frame pull below.
                    contextCameras.Remove(associatedContextCameraFound);
                }
            }

            foreach (var contextCamera in contextCameras)
            {
                if (!m_licensePlates.ContainsKey(contextCamera))
                {
                    m_licensePlates.Add(contextCamera, m_plateReaderManager.PlateReader.GetNewLicensePlateFromCameraNames(null, contextCamera));
                }

                var context = m_licensePlates[contextCamera];
                if (context.ContextImage == null)
                {
                    // A RawImage is created once per context camera, and GetLastImage refills it
                    // on later ticks.
                    context.ContextImage = new RawImage();
                }

                var image = context.ContextImage;

                // GetLastImage - This can be called on the command stream.
                m_plateReaderManager.PlateReader.GetLastImage(contextCamera, image);
                licensePlates.Add(contextCamera, context);
            }

            return licensePlates;
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Compresses and sends the packet. If Send throws, every camera in the packet loses its
        /// whole subscription. With no transport, nothing is sent and subscriptions are kept.
        /// </summary>
        private void SendSubscribedFeed(Dictionary<ImageFeedInfo, ILicensePlate> cameraFeeds)
        {
            if (cameraFeeds == null || cameraFeeds.Count == 0)
            {
                return;
            }

            // Prepares the images and returns the feeds
            var imagesToTransfer = PrepareImagesForTransfer(cameraFeeds);

            var transferSucceeded = false;
            try
            {
                Transport?.Send(imagesToTransfer);
                transferSucceeded = true;
            }
            catch {}

            // Any exception from Send counts as a failed delivery.
            if (!transferSucceeded)
            {
                foreach (var imageFeedInfoAndPayload in cameraFeeds)
                {
                    var imageFeedInfo = imageFeedInfoAndPayload.Key;
                    UnsubscribeFromCameraFeeds(imageFeedInfo.CameraName);
                }
            }
        }

        /// <summary>
        /// Exposure filter applied to LPR plates only. With filter "High", a plate whose "Lpr
        /// Exposure Extra Info" value is "Cycle High" is sent and one with "Low" is dropped. The
        /// match is an ordinal, case-sensitive substring test.
        /// </summary>
        private bool ShouldSendPlate(ILicensePlate licensePlate)
        {
            // Do not send the plates if the client didn't set up the filter.
            if (string.IsNullOrEmpty(m_filterAccordingToExposureInfoExtra))
            {
                return true;
            }

            // Locate the custom field with the exposure information. If not present, assume we want to send
            // the plate.
            if (!licensePlate.CustomFieldsDictionary.TryGetValue("Lpr Exposure Extra Info", out CustomField lprExposureExtraInfo))
            {
                return true;
            }

            // We don't have any exposure information to work with (for example, this tends to happen when doing
            // a single-shot when the exposure cycle isn't running). Send the plate.
            if (lprExposureExtraInfo.Value == null)
            {
                return true;
            }

            // Check if the exposure level matches what the user wants. 
            return lprExposureExtraInfo.Value.Contains( m_filterAccordingToExposureInfoExtra );
        }

        /// <summary>
        /// Removes whatever the camera is currently subscribed to by passing its own current type
        /// to UnsubscribeFromImageFeed.
        /// </summary>
        private void UnsubscribeFromCameraFeeds(string cameraName)
        {
            lock (m_cameraFeeds)
            {
                if (m_cameraFeeds.ContainsKey(cameraName))
                {
                    UnsubscribeFromImageFeed(cameraName, m_cameraFeeds[cameraName]);
                }
            }
        }

        /// <summary>
        /// Clears each of the Image, Event and Both bits that is set in both feedType and the
        /// camera's current value; XOR on a bit known to be set clears it. The entry is removed
        /// once nothing remains, so the map never holds None.
        /// </summary>
        private void UnsubscribeFromImageFeed(string cameraName, ImageFeedType feedType)
        {
            lock (m_cameraFeeds)
            {
                if (m_cameraFeeds.ContainsKey(cameraName))
                {
                    //Remove image subscription if exists
                    if ((((int)feedType) & ((int)ImageFeedType.LiveImages) & ((int)m_cameraFeeds[cameraName])) == ((int)ImageFeedType.LiveImages))
                    {
                        m_cameraFeeds[cameraName] ^= ImageFeedType.LiveImages;
                    }

                    //Remove Event subscription if exists.
                    if ((((int)feedType) & ((int)ImageFeedType.BestReads) & ((int)m_cameraFeeds[cameraName])) == ((int)ImageFeedType.BestReads))
                    {
                        m_cameraFeeds[cameraName] ^= ImageFeedType.BestReads;
                    }

                    //Remove subscription if exists - WARNING: This should be the last check assumming its a subscription to all.
                    if ((((int)feedType) & ((int)ImageFeedType.AllReads) & ((int)m_cameraFeeds[cameraName])) == ((int)ImageFeedType.AllReads))
                    {
                        m_cameraFeeds[cameraName] ^= ImageFeedType.AllReads;
                    }
                }

                if (m_cameraFeeds[cameraName] == ImageFeedType.None)
                {
                    m_cameraFeeds.Remove(cameraName);
                }
            }
        }

        /// <summary>
        /// Update the frame per second counter.
        /// </summary>
        /// <param name="imageFeedInfo"></param>
        private void UpdateFramesPerSecondInfo(ref ImageFeedInfo imageFeedInfo)
        {
            // Counts calls across all cameras, not per camera, and wraps to zero at long.MaxValue.
            m_fpsCounter.RefreshFpsCounter++;

            if (m_fpsCounter.RefreshFpsCounter == long.MaxValue)
            {
                m_fpsCounter.RefreshFpsCounter = 0;
            }

            double rate = m_plateReaderManager.PlateReader
                .GetRate(imageFeedInfo.CameraName, RateType.Frame);

            // update the average FPS every 11 frame.
            if (m_fpsCounter.RefreshFpsCounter % 11 == 0)
            {
                // Before any rate has been counted, zero rates are ignored. After that, every
                // sample, zero included, enters the average.
                if (m_fpsCounter.AverageFpsCounter > 0 || rate > 0)
                {
                    if (m_fpsCounter.AverageFpsCounter == long.MaxValue)
                    {
                        m_fpsCounter.ResetFramesPerSecondCounters();
                    }

                    // start normalize when the average counter get to 40. This will eliminate peak rate.
                    // the reason of the normalize is to prevent the value of the average counter getting very high
                    if (m_fpsCounter.AverageFpsCounter % 40 == 0)
                    {
                        m_fpsCounter.AverageFpsCounter /= 2;
                        m_fpsCounter.SumOfFps /= 2;
                    }

                    m_fpsCounter.AverageFpsCounter++;

                    m_fpsCounter.CurrentFps = rate;

                    m_fpsCounter.SumOfFps += m_fpsCounter.CurrentFps;
                    m_fpsCounter.AverageFps = m_fpsCounter.SumOfFps / m_fpsCounter.AverageFpsCounter;

                    // Formatted as fixed-point and padded to at least three characters.
                    imageFeedInfo.FrameRatePerSecond = $"{m_fpsCounter.CurrentFps,3:f}";
                    imageFeedInfo.AverageFrameRatePerSecond = $"{m_fpsCounter.AverageFps,3:f}";
                }
            }
        }

        #endregion Private Methods
    }
}
