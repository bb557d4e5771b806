// Stand-in for the absent vehicle detection engine (QualaZo.LPR.VehicleDetection.dll): the vehicle
// detector PlateReader's VehicleDetectionAdapter loads through ClassFactory<IVehicleDetector>. It detects
// motion in the context image (the luma of each frame against a background that follows the still
// frames) on a grid of samples. A vehicle is a run of frames with motion; when the motion stops it
// has left: VehicleLeftWithLicensePlate when a plate was expected on one of its frames, else
// VehicleLeft, with the first and last frames of the run and the frame where the vehicle covered
// the most of the view. Its direction is Arriving when the moving area went down the image,
// Departing when it went up. Every object handed to Process is relinquished (ObjectRelinquished)
// once the detector no longer holds it. It needs no calibration.
using System;
using System.Collections.Generic;
using System.Drawing;
using QualaZo.Common.Utilities;
using QualaZo.LPR.Interface;

namespace QualaZo.LPR.VehicleDetection
{
    internal sealed class VehicleDetector : IVehicleDetector
    {
        private const int GridSize = 32;
        /// <summary>Grey level difference from the background that counts as motion.</summary>
        private const int MotionThreshold = 25;
        /// <summary>Share of the samples in motion for a vehicle to be present.</summary>
        private const double MinimumMotionShare = 0.02;

        private readonly object m_lock = new object();
        private readonly HashSet<object> m_held = new HashSet<object>();
        private ILog m_log;
        private double[] m_background;
        private Size m_imageSize;
        private Track m_track;

        public event VehicleLeftHandler VehicleLeft;
        public event VehicleLeftHandler VehicleLeftWithLicensePlate;
#pragma warning disable 67
        // Raised by an engine that calibrates on vehicles; the stand-in needs no calibration.
        public event VehicleLeftHandler FalsePositiveLeft;
        public event VehicleLeftForCalibrationHandler VehicleSelectedForCalibration;
        public event VehicleLeftForCalibrationHandler VehicleRejectedForCalibration;
#pragma warning restore 67
        public event ObjectRelinquishedHandler ObjectRelinquished;

        public AutoCalibrationStatus AutoCalibrationStatus { get; private set; } = new AutoCalibrationStatus();

        public bool Initialize(string calibrationDirectory, string guid, int cameraIndex,
            Rectangle lprFovInContextImage, ValidationRegion validationRegion, Size imageSize,
            CameraOrientation cameraOrientation, ILog log)
        {
            m_log = log;
            m_imageSize = imageSize;
            TriggerRecalibration();
            return true;
        }

        public bool Process(LprArguments lprArguments, object objectToCopy, List<PointF> expectedObjectPosition)
        {
            var image = lprArguments?.ContextImage ?? lprArguments?.LprImage;
            if (image?.Data == null || image.Width <= 0 || image.Height <= 0)
            {
                Relinquish(new[] { objectToCopy });
                return false;
            }

            var released = new List<object>();
            VehicleLeftHandler leftHandler = null;
            object start = null, end = null, middle = null;
            VehicleLeftEventArg leftArgs = null;
            lock (m_lock)
            {
                var samples = Sample(image);
                if (m_background == null || m_background.Length != samples.Length)
                {
                    m_background = samples;
                }

                int moving = 0, top = int.MaxValue, bottom = -1, left = int.MaxValue, right = -1;
                for (int i = 0; i < samples.Length; i++)
                {
                    if (Math.Abs(samples[i] - m_background[i]) > MotionThreshold)
                    {
                        moving++;
                        int row = i / GridSize, column = i % GridSize;
                        top = Math.Min(top, row);
                        bottom = Math.Max(bottom, row);
                        left = Math.Min(left, column);
                        right = Math.Max(right, column);
                    }
                }

                if (moving >= MinimumMotionShare * samples.Length)
                {
                    var area = new Rectangle(left * image.Width / GridSize, top * image.Height / GridSize,
                        (right - left + 1) * image.Width / GridSize, (bottom - top + 1) * image.Height / GridSize);
                    double centreY = (top + bottom) / 2.0;
                    if (m_track == null)
                    {
                        m_track = new Track { Start = objectToCopy, StartCentreY = centreY };
                        Hold(objectToCopy);
                    }
                    if (moving > m_track.MostMoving)
                    {
                        Release(m_track.Middle, released);
                        m_track.Middle = objectToCopy;
                        m_track.MostMoving = moving;
                        m_track.Area = area;
                        Hold(objectToCopy);
                    }
                    Release(m_track.End, released);
                    m_track.End = objectToCopy;
                    m_track.EndCentreY = centreY;
                    Hold(objectToCopy);
                    m_track.WithPlate |= expectedObjectPosition != null && expectedObjectPosition.Count > 0;
                }
                else
                {
                    // A still frame: the background follows it.
                    for (int i = 0; i < samples.Length; i++)
                    {
                        m_background[i] = (m_background[i] + samples[i]) / 2;
                    }
                    if (m_track != null)
                    {
                        start = m_track.Start;
                        end = m_track.End;
                        middle = m_track.Middle;
                        leftArgs = new VehicleLeftEventArg
                        {
                            DetectedVehicleDirection = m_track.EndCentreY > m_track.StartCentreY ? DetectedVehicleDirection.Arriving
                                : m_track.EndCentreY < m_track.StartCentreY ? DetectedVehicleDirection.Departing
                                : DetectedVehicleDirection.Unknown,
                            VehicleRectangleInContextImage = m_track.Area,
                        };
                        leftHandler = m_track.WithPlate ? VehicleLeftWithLicensePlate : VehicleLeft;
                        m_track = null;
                    }
                }

                if (!m_held.Contains(objectToCopy))
                {
                    released.Add(objectToCopy);
                }
            }

            if (leftArgs != null)
            {
                try
                {
                    leftHandler?.Invoke(start, end, middle, leftArgs);
                }
                catch (Exception exception)
                {
                    m_log?.LogError("Vehicle Detection", "A vehicle left listener failed.", exception);
                }
                lock (m_lock)
                {
                    foreach (var trackObject in new[] { start, end, middle })
                    {
                        if (trackObject != null && m_held.Remove(trackObject))
                        {
                            released.Add(trackObject);
                        }
                    }
                }
            }
            Relinquish(released);
            return leftArgs != null;
        }

        public void ReportState(bool dumpState, bool dumpMemory, bool invertLines)
        {
            lock (m_lock)
            {
                m_log?.LogInformation("Vehicle Detection", string.Format("Vehicle detection: {0}, {1} frames held, image {2}x{3}.",
                    m_track == null ? "no vehicle" : "vehicle in view", m_held.Count, m_imageSize.Width, m_imageSize.Height));
            }
        }

        /// <summary>
        /// Forgets the background; it is learnt again from the next frame.
        /// </summary>
        public void TriggerRecalibration()
        {
            lock (m_lock)
            {
                m_background = null;
                AutoCalibrationStatus = new AutoCalibrationStatus
                {
                    IsCompleted = true,
                    DateTimeUtc = DateTime.UtcNow,
                    NbVehicleMissingForCompletingCalibration = 0,
                };
            }
        }

        private void Hold(object trackObject)
        {
            if (trackObject != null)
            {
                m_held.Add(trackObject);
            }
        }

        /// <summary>
        /// Drops one use of a frame by the track; the frame goes when the track uses it no more.
        /// </summary>
        private void Release(object trackObject, List<object> released)
        {
            if (trackObject == null || m_track == null)
            {
                return;
            }
            if (trackObject != m_track.Start && trackObject != m_track.Middle && trackObject != m_track.End)
            {
                return;
            }
            int uses = (trackObject == m_track.Start ? 1 : 0) + (trackObject == m_track.Middle ? 1 : 0) + (trackObject == m_track.End ? 1 : 0);
            if (uses == 1 && m_held.Remove(trackObject))
            {
                released.Add(trackObject);
            }
        }

        private void Relinquish(IEnumerable<object> released)
        {
            foreach (var trackObject in released)
            {
                if (trackObject == null)
                {
                    continue;
                }
                try
                {
                    ObjectRelinquished?.Invoke(trackObject);
                }
                catch (Exception exception)
                {
                    m_log?.LogError("Vehicle Detection", "An object relinquished listener failed.", exception);
                }
            }
        }

        /// <summary>
        /// Luma on a grid (the first Width x Height bytes: a grey image, or the Y plane of NV12).
        /// </summary>
        private static double[] Sample(ISimpleImage image)
        {
            var samples = new double[GridSize * GridSize];
            for (int row = 0; row < GridSize; row++)
            {
                int y = (2 * row + 1) * image.Height / (2 * GridSize);
                for (int column = 0; column < GridSize; column++)
                {
                    int x = (2 * column + 1) * image.Width / (2 * GridSize);
                    samples[row * GridSize + column] = image.Data[y * image.Stride + x];
                }
            }
            return samples;
        }

        private sealed class Track
        {
            public object Start;
            public object Middle;
            public object End;
            public int MostMoving;
            public Rectangle Area;
            public double StartCentreY;
            public double EndCentreY;
            public bool WithPlate;
        }
    }
}
