/*
 * Copies each camera frame pair into a pooled buffer and queues it on a processing scheduler for
 * the vehicle detector, along with the first readable plate's corners mapped into context-image
 * coordinates. When the detector reports that a tracked vehicle has left, the pooled pair it
 * carried is turned into a "NOPLATE" licence plate with a travel direction and raised to
 * subscribers. Pooled pairs move between a free queue and a busy map, and go back to the pool when
 * the scheduled job ends or when the detector relinquishes them. A shared lock serialises frame
 * submission with recalibration, and frames are dropped while a recalibration job is pending.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Linq;
using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using QualaZo.Common.Utilities;
using QualaZo.Common.Utilities.Geometry;
using QualaZo.LPR.Interface;
using QualaZo.LPR.VehicleDetection;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using CameraOrientation = QualaZo.LPR.Interface.CameraOrientation;
using QualaZo.Common.Utilities.Factory;
using Sharp.Hal.Emulator;
using Lantedor.LicensePlateManagement.Logger;

namespace Lantedor.LicensePlateManagement.PlateReader.Adapters
{
    /// <summary>
    ///     This adapter makes sure that the vehicle detection object is around
    ///     for the plate reader execution loop when producing images.
    /// </summary>
    [SuppressMessage(
        "Microsoft.Maintainability",
        "CA1506:AvoidExcessiveClassCoupling",
        Justification = "VehicleDetectionAdapter class is a binding class")]
    internal sealed class VehicleDetectionAdapter : IVehicleDetection, IDisposable
    {
        /// <summary>
        /// Id stride between cameras, so camera 0 pools start at id 1000, camera 1 at 2000, and so
        /// on.
        /// </summary>
        private const int CameraIdSpacing = 1000;

        readonly int m_cameraIndex;
        readonly string m_contextCameraName;
        /// <summary>
        /// Guards m_currentlyRetriggering and serialises SendToVehicleDetection against
        /// TriggerRecalibration.
        /// </summary>
        readonly object m_lock;
        readonly string m_lprCameraName;
        /// <summary>
        /// Rectangle of the LPR camera's view inside the context image, taken once from
        /// configuration and used to map plate corners.
        /// </summary>
        readonly Rectangle m_lprFovInContextImage;
        readonly Size m_lprSize;
        readonly IProcessingScheduler m_processingScheduler;
        readonly VehicleDetectionConfiguration m_vehicleDetectionConfiguration;
        readonly ImagePool m_vehicleDetectionPool;
        readonly IVehicleDetector m_vehicleDetector;

        /// <summary>
        /// Built once per process from the hardware layer's cache directory and shared by every
        /// adapter instance; passed to the detector as its calibration folder.
        /// </summary>
        static readonly string s_CalibrationDir = Path.Combine(HardwareAbstractionFactory.Current.Directories.GripCacheDir, "VehicleDetection") + Path.DirectorySeparatorChar;

        /// <summary>
        /// Static, so all adapters share one frame counter that paces the detector's periodic state
        /// reports.
        /// </summary>
        static volatile int s_debuginfoIndex = 0;
        /// <summary>
        /// True from when a recalibration job is scheduled until that job runs or is cancelled;
        /// incoming frames are discarded meanwhile.
        /// </summary>
        bool m_currentlyRetriggering;
        bool m_disposed;

        /// <summary>
        /// Not readonly: replaced when an incoming luma image's dimensions differ from the size
        /// given at construction.
        /// </summary>
        Size m_lumaSize;
        /// <summary>
        /// Limits the "not NV12" log to once per run of bad frames; cleared again by the first
        /// valid NV12 frame.
        /// </summary>
        bool m_warned = false;


        public event CalibrationProgress ReportCalibrationProgress;

        public event Action<LicensePlate> VehicleDetected;

        /// <summary>
        ///     Constructor.
        /// </summary>
        /// <param name="vehicleDetectionConfiguration"></param>
        /// <param name="lprSize">
        ///     Size of images sent to the processing engine. Needed
        ///     to map back vehicle detection results (in LPR image space) to luma image space.
        /// </param>
        /// <param name="lprCameraName"></param>
        /// <param name="cameraOrientation"></param>
        /// <param name="lumaSize"></param>
        /// <param name="contextCameraName"></param>
        /// <param name="cameraIndex"></param>
        public VehicleDetectionAdapter(
            VehicleDetectionConfiguration vehicleDetectionConfiguration,
            Size lprSize,
            string lprCameraName,
            CameraOrientation cameraOrientation,
            Size lumaSize,
            string contextCameraName,
            int cameraIndex = 0)
        {
            // The detector must be initialised and its three events hooked before any frame is
            // sent, because processed pairs come back only through these handlers.
            m_lock = new object();
            m_cameraIndex = cameraIndex;

            m_vehicleDetectionConfiguration = vehicleDetectionConfiguration;
            m_lprFovInContextImage = vehicleDetectionConfiguration.LprFovInContextImage;
            m_lprSize = lprSize;
            m_lprCameraName = lprCameraName;
            m_lumaSize = lumaSize;
            m_contextCameraName = contextCameraName;

            // Rebuilds the configured validation region from its vertex list and region type, in
            // the form the detector's Initialize takes.
            var validationRegion = new ValidationRegion(
                vehicleDetectionConfiguration.ValidationRegion.VertexList,
                vehicleDetectionConfiguration.ValidationRegion.ValidationRegionType);

            // The detector is loaded by assembly name through the class factory, not constructed
            // directly.
            m_vehicleDetector = ClassFactory<IVehicleDetector>.Create("QualaZo.LPR.VehicleDetection.dll");
            m_vehicleDetector.Initialize(
                s_CalibrationDir,
                vehicleDetectionConfiguration.CalibrationGuid.ToString(),
                m_cameraIndex,
                vehicleDetectionConfiguration.LprFovInContextImage,
                validationRegion,
                m_lumaSize,
                cameraOrientation,
                new LprAdapter.LprLog());
            // OnImageRelinquished returns pairs the detector no longer holds, and OnVehicleLeft
            // turns a finished track into a plate.
            m_vehicleDetector.VehicleLeft += OnVehicleLeft;
            m_vehicleDetector.VehicleSelectedForCalibration += OnVehicleSelectedForCalibration;
            m_vehicleDetector.ObjectRelinquished += OnImageRelinquished;

            object[] args = { 1 };
            // The scheduler runs both the per-frame detection jobs and the recalibration job.
            m_processingScheduler = ClassFactory<IProcessingScheduler>.Create("QualaZo.LPR.dll", args: args);

            // Generate unique ids offset so this pool does not overlap with lprAdapter pool.
            m_vehicleDetectionPool = new ImagePool((m_cameraIndex + 1) * CameraIdSpacing);
        }


        #region Dispose

        /// <summary>
        ///     IDisposable implementation
        /// </summary>
        public void Dispose()
        {
            // Dispose(true) unhooks the detector events and disposes the scheduler; m_disposed
            // makes repeat calls do nothing.
            GC.SuppressFinalize(this);
            Dispose(true);
        }

        /// <summary>
        ///     Releases the detector event subscriptions and the processing scheduler.
        /// </summary>
        /// <param name="disposing">True if called explicitly.</param>
        protected void Dispose(bool disposing)
        {
            if (m_disposed)
            {
                return;
            }

            // With disposing false, only the flag is set; the detector and scheduler are left
            // untouched.
            if (disposing)
            {
                m_vehicleDetector.VehicleLeft -= OnVehicleLeft;
                m_vehicleDetector.VehicleSelectedForCalibration -= OnVehicleSelectedForCalibration;
                m_vehicleDetector.ObjectRelinquished -= OnImageRelinquished;
                m_processingScheduler.Dispose();
            }

            m_disposed = true;
        }

        #endregion

        /// <summary>
        /// </summary>
        /// <param name="objectToRelinquish"></param>
        private void OnImageRelinquished(object objectToRelinquish)
        {
            // The detector hands back the same object that was passed as the pooled pair to
            // Process, so anything other than an ImagePair is logged and ignored.
            if (!(objectToRelinquish is ImagePair pooledImage))
            {
                Log.LogError("Plate Reader", "ImageRelinquishedHandler called with null object (or not a ImagePair)");
                return;
            }

            try
            {
                // Throws if the pair is already free or came from another pool; the error is
                // logged here so it does not reach the detector.
                m_vehicleDetectionPool.RelinquishPooledImage(pooledImage);
            }
            catch (Exception ex)
            {
                Log.LogError("Plate Reader", "ImageRelinquishedHandler failed to relinquish a pooled plate.", ex);
            }
        }

        /// <summary>
        /// </summary>
        /// <param name="startingObject"></param>
        /// <param name="endingObject"></param>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1062:Validate arguments of public methods",
            MessageId = "2",
            Justification = "We want a luca image representing the entire context image, not the ROI. Since is is being sent to another process, we want to copy it.")]
        private void OnVehicleLeft(object startingObject, object endingObject, object middleTrackObject, VehicleLeftEventArg vehicleLeftEventArg)
        {
            // Direction is read before the null check, so the event argument must be non-null even
            // when there is no middle object.
            DetectedVehicleDirection detectedVehicleDirection = vehicleLeftEventArg.DetectedVehicleDirection;

            // A track with no middle object yields no plate and no log entry.
            if (middleTrackObject == null)
            {
                return;
            }

            if (!(middleTrackObject is ImagePair object2Send))
            {
                var startArgName = startingObject?.GetType().Name ?? "NULL";
                var endArgNameName = endingObject?.GetType().Name ?? "NULL";
                Log.LogError("Plate Reader", $"OnVehicleLeft called with null middleTrackObject ({startArgName}, {endArgNameName})");
                return;
            }

            // Built inside the try so a failure while filling the plate skips the event. The event
            // itself is raised outside the try, so subscriber exceptions reach the caller of this
            // handler.
            LicensePlate newLicensePlate;

            try
            {
                var contextImage = object2Send.ContextImage;
                var lprImage = object2Send.LprImage;

                // The plate references the pooled images themselves, not fresh copies.
                newLicensePlate = new LicensePlate(m_lprCameraName, m_contextCameraName)
                {
                    ContextImage = contextImage,
                    LprImage = lprImage,
                };
                // Marks a vehicle seen with no plate read: a "-" state, read text "NOPLATE", a new
                // Guid, and best-plate status so it is reported on its own.
                newLicensePlate.CustomFieldsDictionary.AddOrReplaceValue("State Name", new CustomField("-"));
                newLicensePlate.LprRead = "NOPLATE";
                newLicensePlate.Guid = Guid.NewGuid();
                newLicensePlate.IsBestPlate = true;
                // Both time values come from the context image of the middle frame of the track,
                // not from the time the vehicle left.
                newLicensePlate.TimeStamp = contextImage.TimeStamp;
                newLicensePlate.TimeSpan = contextImage.Stamp.TimeSpan;

                // Example: MovingAway gives "Moving Away", Approaching gives "Approaching", and
                // any other value gives "-".
                string relativeMotion = detectedVehicleDirection switch
                {
                    DetectedVehicleDirection.Departing => "Moving Away",
                    DetectedVehicleDirection.Arriving => "Approaching",
                    _ => "-"                        // NA
                };

                var newCustomField = new CustomField(relativeMotion, -1);
                newLicensePlate.CustomFieldsDictionary.AddOrReplaceValue("Relative Motion", newCustomField);
            }
            catch (Exception e)
            {
                Log.LogError("Plate Reader", "Problem while raising the VehicleDetected event.", e);
                return;
            }

            VehicleDetected?.Invoke(newLicensePlate);
        }

        /// <summary>
        /// </summary>
        /// <param name="startingObject"></param>
        /// <param name="endingObject"></param>
        private void OnVehicleSelectedForCalibration(object startingObject, object endingObject, object middleTrackObject, VehicleLeftForCalibrationEventArg vehicleLeftForCalibrationEventArg)
        {
            // The four track arguments are ignored; the report carries the detector's current
            // calibration status, without the configuration-review flag that
            // GetCalibrationProgress adds.
            AutoCalibrationStatus status = m_vehicleDetector.AutoCalibrationStatus;
            ReportCalibrationProgress?.Invoke(new VehicleDetectionCalibrationStatus(status.DateTimeUtc, status.IsCompleted, status.NbVehicleMissingForCompletingCalibration));
        }

        /// <summary>
        ///     Returns the long running status of the vehicle detection.
        /// </summary>
        /// <returns></returns>
        public VehicleDetectionCalibrationStatus GetCalibrationProgress()
        {
            // True when the configured LPR view rectangle is empty (all of position and size
            // zero), so the plate-to-context mapping has no area to work with.
            bool configurationReview =
                m_vehicleDetectionConfiguration.LprFovInContextImage.IsEmpty;

            AutoCalibrationStatus status = m_vehicleDetector.AutoCalibrationStatus;
            return new VehicleDetectionCalibrationStatus(status.DateTimeUtc, status.IsCompleted, status.NbVehicleMissingForCompletingCalibration, configurationReview);
        }

        /// <summary>
        /// </summary>
        /// <param name="imagesForAnalytics"></param>
        /// <param name="plateInfos"></param>
        public void SendToVehicleDetection(ImagesForAnalytics imagesForAnalytics, IReadOnlyList<PlateInfo> plateInfos)
        {
            // Holding the lock for the whole method means only one frame is validated, pooled and
            // queued at a time, and none while TriggerRecalibration is scheduling.
            lock (m_lock)
            {
                // Frames that arrive during a recalibration are dropped, not queued.
                if (m_currentlyRetriggering)
                {
                    return;
                }

                // Null or compressed images throw before the try below, so these errors propagate
                // to the caller instead of being logged here.
                var contextImage = imagesForAnalytics.ContextImage;
                var lprImage = imagesForAnalytics.LprImage;
                if (contextImage == null)
                {
                    throw new Exception("VehicleDetectionAdapter: context image is null.");
                }

                if (lprImage == null)
                {
                    throw new Exception("VehicleDetectionAdapter: LPR image is null.");
                }

                if (contextImage.IsCompressed)
                {
                    throw new Exception("VehicleDetectionAdapter: context image must be uncompressed");
                }

                // Only NV12 context images are passed on. A zero-size frame is skipped silently.
                // On a virtual machine or workstation the frame is skipped after one information
                // log. Elsewhere it is logged once and throws on every such frame.
                if (contextImage.ColorFormat != ImageColorFormat.NV12)
                {
                    if (contextImage.Size == 0)
                    {
                        return;
                    }

                    // DualSparrow can actively use context image format different from Nv12 since it's usually ran with local capture.
                    // This exception can be trigger if DualSparrow is ran with network capture.
                    if (HardwareAbstractionHelper.IsRunningOnVirtualMachine() || HardwareAbstractionHelper.IsRunningOnWorkstation())
                    {
                        if (!m_warned)
                        {
                            Log.LogInformation("Plate Reader", "VehicleDetectionAdapter: context image is not in NV12 format. Ignored when running on a workstation.");
                            m_warned = true;
                        }

                        return;
                    }

                    if (!m_warned)
                    {
                        Log.LogError("Plate Reader", "VehicleDetectionAdapter: context image must be in NV12 format");
                        m_warned = true;
                    }

                    throw new Exception("VehicleDetectionAdapter: context image must be in NV12 format");
                }

                // A valid frame re-arms the warning, so a later run of non-NV12 frames logs again.
                m_warned = false;

                // The adapter is built over the context image; the name is timestamp and frame
                // index text used only to identify the image.
                var lumaImage = new LprAdapter.SimpleImageAdapter(contextImage) { Name = $"{imagesForAnalytics.LprCameraName} {contextImage.Stamp.TimeStamp:o} Index:{contextImage.Stamp.IndexStamp}" };

                ImagePair? workImagePairs = null;

                try
                {
                    // The pool never runs dry here. When every pair is busy it grows by another
                    // 16, so after enough growth its ids pass the next camera's base id.
                    if (m_vehicleDetectionPool.IsEmpty())
                    {
                        m_vehicleDetectionPool.GrowPool();
                        Log.LogWarning("Plate Reader", "VehicleDetection pool size adjusted : " + m_vehicleDetectionPool.CurrentSize);
                    }

                    // Get pooled images.
                    workImagePairs = m_vehicleDetectionPool.RequestPooledImage(lprImage, contextImage);
                    if (workImagePairs == null)
                    {
                        throw new Exception("Vehicle detection pool is out of ressources.");
                    }

                    // Update the size if it changed (hardware configration issue? user error?)
                    if (m_lumaSize.Width != lumaImage.Width || m_lumaSize.Height != lumaImage.Height)
                    {
                        Log.LogWarning("Plate Reader", $"Luma image size changed from {m_lumaSize.Width}x{m_lumaSize.Height} to {lumaImage.Width}x{lumaImage.Height}.");
                        m_lumaSize = new Size(lumaImage.Width, lumaImage.Height);
                    }

                    // Map the detection corners in the lpr referential to make it compatible with the vehicle detection code
                    List<PointF>[]? expectedObjectPosition = null;
                    // Each plate is mapped separately, but plates with no read text, no corners or
                    // an empty view rectangle map to null entries.
                    if (plateInfos.Count > 0)
                    {
                        expectedObjectPosition = new List<PointF>[plateInfos.Count];
                        for (int i = 0; i < expectedObjectPosition.Length; i++)
                        {
                            expectedObjectPosition[i] = ToLumaReferential(plateInfos[i], m_lprFovInContextImage, m_lprSize);
                        }
                    }

                    // The same luma image is passed for both image arguments.
                    var lprArgs = new LprArguments(
                                    lumaImage,
                                    lumaImage,
                                    m_cameraIndex,
                                    contextImage.ExposureIndex,
                                    contextImage.GainFactor,
                                    imagesForAnalytics.TimeStamp,
                                    imagesForAnalytics.TimeSpan);

                    // Create closures for the callback.
                    DispatchProcessingToScheduler(lprArgs, workImagePairs, expectedObjectPosition?[0]);
                }
                catch (Exception e)
                {
                    Log.LogError("Plate Reader", "SendToVehicleDetection failed with " + e.Message, e);
                    // When queuing fails after a pair was taken, the pair goes back to the pool so
                    // it is not left busy for good.
                    if (workImagePairs != null)
                    {
                        m_vehicleDetectionPool.RelinquishPooledImage(workImagePairs);
                    }
                }
            }
        }

        /// <summary>
        ///     Triggers the recalibration of the vehicle detection ( assuming it's a DualSparrow ).
        /// </summary>
        public void TriggerRecalibration()
        {
            Log.LogInformation("Plate Reader", "VehicleDetectionAdapter: Vehicle Detection recalibration triggered.");

            lock (m_lock)
            {
                // A second request while one is pending is ignored, and only one recalibration job
                // is queued.
                if (m_currentlyRetriggering)
                {
                    return;
                }

                m_currentlyRetriggering = true;

                // The flag is cleared by whichever of the two callbacks runs: by the work delegate
                // after reporting the new status, or by the cancel callback. The third callback
                // disposes the async result.
                m_processingScheduler.Begin(
                    (result, i) =>
                    {
                        m_vehicleDetector.TriggerRecalibration();
                        AutoCalibrationStatus status = m_vehicleDetector.AutoCalibrationStatus;
                        ReportCalibrationProgress?.Invoke(new VehicleDetectionCalibrationStatus(status.DateTimeUtc, status.IsCompleted, status.NbVehicleMissingForCompletingCalibration));
                        m_currentlyRetriggering = false;
                        return null;
                    },
                    result =>
                    {
                        Log.LogError("Plate Reader", "TriggerRecalibration has been cancelled, unexpected.");
                        m_currentlyRetriggering = false;
                    },
                    ar => { (ar as IDisposable)?.Dispose(); },
                    null);
            }
        }

        /// <summary>
        /// </summary>
        class ImagePair
        {
            /// <summary>
            /// Buffers allocated once per pair and overwritten by Copy on each request; UniqueId is
            /// the key used to track the pair between the free and busy collections.
            /// </summary>
            public readonly RawImage ContextImage;
            public readonly RawImage LprImage;
            public readonly int UniqueId;

            public ImagePair(RawImage lprImage, RawImage contextImage, int uniqueId)
            {
                LprImage = lprImage;
                ContextImage = contextImage;
                UniqueId = uniqueId;
            }
        }

        /// <summary>
        /// </summary>
        class ImagePool
        {
            const int DefaultPoolSize = 16;
            /// <summary>
            /// A pair sits in exactly one of these: m_freeImages while available, and m_busyImages
            /// (keyed by UniqueId) while lent out.
            /// </summary>
            readonly Dictionary<int, ImagePair> m_busyImages = new Dictionary<int, ImagePair>(DefaultPoolSize);
            readonly Queue<ImagePair> m_freeImages = new Queue<ImagePair>(DefaultPoolSize);
            readonly object m_poolLock = new object();

            int m_currentSize;
            /// <summary>
            /// Next id to hand out; growth continues from here, so ids stay unique within the pool.
            /// </summary>
            int m_lastId;

            public int CurrentSize
            {
                get
                {
                    lock (m_poolLock)
                    {
                        return m_currentSize;
                    }
                }

                private set
                {
                    lock (m_poolLock)
                    {
                        m_currentSize = value;
                    }
                }
            }

            /// <summary>
            /// Example: baseId 1000 with the default size enqueues ids 1000 to 1015 and leaves
            /// m_lastId at 1016.
            /// </summary>
            public ImagePool(int baseId, int poolSize = DefaultPoolSize)
            {
                int finalId = (baseId + poolSize);
                m_lastId = baseId;
                while (m_lastId < finalId)
                {
                    m_freeImages.Enqueue(new ImagePair(new RawImage(), new RawImage(), m_lastId));
                    ++m_lastId;
                }

                CurrentSize = poolSize;
            }

            /// <summary>
            ///     Appends new images to the pool, making it bigger.
            /// </summary>
            /// <param name="poolSize"></param>
            public void GrowPool(int poolSize = DefaultPoolSize)
            {
                // Example: after construction at 1000, one GrowPool adds ids 1016 to 1031, and
                // CurrentSize goes from 16 to 32.
                lock (m_poolLock)
                {
                    int finalId = (m_lastId + poolSize);
                    while (m_lastId < finalId)
                    {
                        m_freeImages.Enqueue(new ImagePair(new RawImage(), new RawImage(), m_lastId));
                        ++m_lastId;
                    }

                    CurrentSize += poolSize;
                }
            }

            /// <summary>
            ///     Checks whether there is any free image in the pool.
            /// </summary>
            /// <returns></returns>
            public bool IsEmpty()
            {
                lock (m_poolLock)
                {
                    return m_freeImages.Count == 0;
                }
            }

            /// <summary>
            ///     Use this method to return a pooled image to the pool.
            /// </summary>
            /// <param name="pooledImage"></param>
            public void RelinquishPooledImage(ImagePair pooledImage)
            {
                // Only a busy pair can be returned. Otherwise the free queue is scanned just to
                // choose the message: "already free" for a double return, "does not belong" for a
                // foreign id.
                lock (m_poolLock)
                {
                    if (!m_busyImages.ContainsKey(pooledImage.UniqueId))
                    {
                        if (m_freeImages.Select(t => t.UniqueId).Contains(pooledImage.UniqueId))
                        {
                            throw new ArgumentException($"Image (id={pooledImage.UniqueId}) is already free.");
                        }

                        throw new ArgumentException($"Image (id={pooledImage.UniqueId}) does not belong to this ImagePool.");
                    }

                    m_busyImages.Remove(pooledImage.UniqueId);
                    m_freeImages.Enqueue(pooledImage);
                }
            }

            /// <summary>
            ///     Use this method to request an image that you can safely copy into.
            /// </summary>
            /// <param name="lprImage">The image you want to copy in the pooled image.</param>
            /// <param name="contextImage">The context image you want to copy in the pooled image.</param>
            /// <returns>An ImagePair that you can use without worry.</returns>
            public ImagePair RequestPooledImage(RawImage lprImage, RawImage contextImage)
            {
                ImagePair pooledImage;
                lock (m_poolLock)
                {
                    // Returns null instead of growing; the caller decides whether to grow the pool
                    // first.
                    if (m_freeImages.Count == 0)
                    {
                        return null;
                    }

                    // The pair is marked busy inside the lock, so no other request can receive it
                    // while the copies below run outside the lock.
                    pooledImage = m_freeImages.Dequeue();
                    m_busyImages.Add(pooledImage.UniqueId, pooledImage);
                }

                pooledImage.LprImage.Copy(lprImage);
                pooledImage.ContextImage.Copy(contextImage);

                return pooledImage;
            }
        }

        /// <summary>
        ///     Transforms a PlateInfo generated from a resized LPR image to the luma image referential
        /// </summary>
        private static List<PointF>? ToLumaReferential(PlateInfo licensePlate, Rectangle lprFovInContextImage, Size lprSize)
        {
            // A plate with no read text is not mapped and gives null.
            if (string.IsNullOrEmpty(licensePlate.NoNonCharacterAnsiRead))
            {
                return null;
            }

            Point2d[]? lprCorners = licensePlate.WholePlateCornersInSourceImage;

            // The absence of plate corners in the the plate info signifies the arbitrator has deemed it a false positive read (missing character) and dismissed it.
            // WholePlateCornersInSourceImage fills in the roi around the faulty plate to generate the necessary four points though, resulting in a non-nullable plateInfo
            if (lprCorners == null)
            {
                return null;
            }

            // A zero or negative view rectangle gives null instead of collapsing every corner onto
            // one point.
            if (lprFovInContextImage.Width <= 0 || lprFovInContextImage.Height <= 0)
            {
                return null;
            }

            var lumaReferential = new List<PointF>();
            foreach (Point2d plateCorner in lprCorners)
            {
                // Scales each corner from LPR image size to the view rectangle's size, then
                // offsets it by the rectangle's origin. Example: rectangle at (200,100), 800x600,
                // LPR size 1600x1200, corner (400,300) maps to X = 200 + 800*400/1600 = 400 and Y
                // = 100 + 600*300/1200 = 250.
                double lumaX = lprFovInContextImage.Left + ((lprFovInContextImage.Width * plateCorner.X) / lprSize.Width);
                double lumaY = lprFovInContextImage.Top + ((lprFovInContextImage.Height * plateCorner.Y) / lprSize.Height);

                // Preserve precision by not casting to int first
                var lumaCorner = new PointF((float)lumaX, (float)lumaY);
                lumaReferential.Add(lumaCorner);
            }

            return lumaReferential;
        }

        /// <summary>
        ///     Creates closures for the callback sent to the processing scheduler.
        /// </summary>
        /// <param name="lprArguments"></param>
        /// <param name="pooledImagePair"></param>
        /// <param name="expectedObjectPosition"></param>
        private void DispatchProcessingToScheduler(LprArguments lprArguments, ImagePair pooledImagePair, List<PointF>? expectedObjectPosition)
        {
            // Captures the arguments, pooled pair and corner list, so the job sees this frame's
            // values even after later frames are queued.
            Func<IAsyncResult?, int, object?> vehicleDetectionProcessMethod = (asyncResult, agentIndex) =>
            {
                m_vehicleDetector.Process(lprArguments, pooledImagePair, expectedObjectPosition);

                // Integer division stays zero until the shared counter reaches 0x4000 (16384), so
                // the detector reports its full state about once every 16384 processed frames
                // across all adapters, then the counter restarts.
                if ((++s_debuginfoIndex / 0x4000) > 0)
                {
                    // Provide some intermittent information for DualSparrow.
                    m_vehicleDetector.ReportState(true, true, true);
                    s_debuginfoIndex = 0;
                }

                return null;
            };
            // Returns the pair to the pool once the scheduled job ends, whether or not the
            // detector also relinquishes it through its event.
            Action<IAsyncResult?> scheduledProcessEnded = asyncResult =>
            {
                if (pooledImagePair != null)
                {
                    m_vehicleDetectionPool.RelinquishPooledImage(pooledImagePair);
                }
            };
            // Disposes the async result when it is disposable, so each scheduled job's result is
            // released when it completes.
            AsyncCallback asynchronousCallback = ar => { (ar as IDisposable)?.Dispose(); };

            m_processingScheduler.Begin(vehicleDetectionProcessMethod, scheduledProcessEnded, asynchronousCallback, null);
        }
    }
}
