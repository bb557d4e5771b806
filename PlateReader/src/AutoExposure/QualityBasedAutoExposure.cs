/*
 * Runs a closed-loop auto-exposure that picks one exposure index per frame from a calibrated
 * exposure-and-gain list, steering by median quality scores kept per exposure index. Each
 * SetExposure call feeds the frame's image and plate quality into two QualityIntegrator instances,
 * periodically probes a fixed evaluation index to judge sunny conditions through a
 * SunnyConditionsIntegrator, and then moves the current index by a step sized from thresholds, how
 * long since the last plate read, and where the index sits in the range. Every call then pushes
 * the chosen index and iris value to the camera and writes a log line. All mutable state is shared
 * between calls and guarded by m_lock, so frames are processed one at a time in arrival order.
 */
using Lantedor.LicensePlateManagement.Logger;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Lantedor.LicensePlateManagement.PlateReader.AutoExposure
{
    using CameraExposureUtilities;
    using Cameras;

    /// <summary>
    /// This auto-exposure policy adapts the exposure based on the quality of the detections
    /// versus the exposure parameters.
    /// </summary>
    internal class QualityBasedAutoExposure : AutoExposure, IAutoExposure
    {
        /// <summary>
        /// Sizes both integrators with one queue per exposure index, so the list count fixes the
        /// valid index range [0, count - 1] for the rest of the object's life.
        /// </summary>
        public QualityBasedAutoExposure(IAutoExposureControllableCamera camera, AutoExposureSettings autoExposureSettings,
                                        IList<ExposureAndGain> exposureAndGains, ILogClient logClient,
                                        LowOverheadFileLogger loggerForLogViewer, String logPrefix)
            : base(camera, autoExposureSettings, exposureAndGains, logClient, loggerForLogViewer, logPrefix, s_LogExtraInformationHeader)
        {
            m_nbExposureIndexes = exposureAndGains.Count;
            // With 100 exposure indexes, integer division gives a starting index of 5.
            m_currentExposureIndex = m_nbExposureIndexes / 20; // Choose a rather dark exposure initially.
            // With 100 indexes and a relative level of 0.25, (99 * 0.25) = 24.75 rounds to index
            // 25, the exposure that the sunny probe frames are taken at.
            m_sunnyConditionsEvaluationIndex = (int) Math.Round((m_nbExposureIndexes - 1) * autoExposureSettings.SunnyConditionsEvaluationRelativeLevel);

            m_imageQualityIntegrator = new QualityIntegrator(m_nbExposureIndexes, m_exposureInfo.AutoExposureFramesForImageMedian);
            m_plateQualityIntegrator = new QualityIntegrator(m_nbExposureIndexes, m_exposureInfo.AutoExposureFramesForPlateMedian);

            m_sunnyConditionsIntegrator = new SunnyConditionsIntegrator(m_exposureInfo.AutoExposureFramesForSunnyConditions,
                                                                        m_exposureInfo.SunnyConditionsPollingIntervalFrames);
            CreateAutoIris(m_nbExposureIndexes);
        }


        /// <summary>
        /// Saves state for the log viewer under the lock before the base class disposes, and the
        /// finally block makes sure base disposal still runs if that logging throws.
        /// </summary>
        protected override void Dispose(Boolean disposing)
        {
            try
            {
                lock (m_lock)
                {
                    LogForLogViewerSaveState();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Sets the appropriate exposure for the given frame.
        /// </summary>
        /// <param name="exposureInfo">Auto exposure information used to update the exposure.</param>
        public void SetExposure(AutoExposureInfo exposureInfo)
        {
            lock (m_lock)
            {
                // The frame counter is the time base for every timestamp, memory window and
                // polling interval below, so it is incremented before any of them are compared.
                m_frameCount++;

                var readExposure = exposureInfo.ExposureIndex;
                if (readExposure >= m_nbExposureIndexes) // Exposure indices used in calibration are discarded here.
                {
                    LogForLogViewerAborted(exposureInfo);
                    return;
                }

                if (exposureInfo.HasRead)
                {
                    // Record the frame,timestamp of the last "long" read.
                    if (((readExposure != m_sunnyConditionsEvaluationIndex) || (readExposure == m_currentExposureIndex)))
                    {
                        // This is skipped only for a read on the sunny evaluation index while that
                        // index is not current, so a read on an occasional probe frame does not
                        // become the fallback index used after reads stop.
                        m_lastReadFrame = m_frameCount;
                        m_lastReadIndex = readExposure;
                    }
                }

                // Make a sunny conditions evaluation, if that's the exposure.
                if (readExposure == m_sunnyConditionsEvaluationIndex)
                {
                    // Both the darkest 1% and the brightest 1% grey levels have to reach their
                    // thresholds for the probe frame to count as sunny.
                    var bottomPercentsAreSunny = (exposureInfo.Bottom1PercentGrey >= m_exposureInfo.SunnyConditionsBottom1PercentGrey) &&
                                          (exposureInfo.Top1PercentGrey >= m_exposureInfo.SunnyConditionsTop1PercentGrey);
                    var sunnyConditionsElement = new SunnyConditionsElement
                    {
                        SunnyConditions = bottomPercentsAreSunny,
                        TimeStamp = m_frameCount
                    };
                    // Queue accepts the sample only if enough frames have passed since the last
                    // accepted one; the grey levels, the majority vote and the polling reference
                    // frame change only on acceptance.
                    if (m_sunnyConditionsIntegrator.Queue(sunnyConditionsElement))
                    {
                        m_lastBottom1PercentGrey = exposureInfo.Bottom1PercentGrey;
                        m_lastTop1PercentGrey = exposureInfo.Top1PercentGrey;

                        m_sunnyConditionsArePresent = m_sunnyConditionsIntegrator.GetMajority();
                        m_lastSunnyConditionsFrame = m_sunnyConditionsIntegrator.GetLatestTimeStamp();
                    }
                    // Any frame arriving at the evaluation index resets the probe burst size, even
                    // when the integrator rejected it as too close to the previous sample.
                    m_nbSunnyConditionsFramesToRequest = 1;
                }

                // Determine whether we request a sunny conditions evaluation frame.
                var deltaSunnyConditionsFrame = m_frameCount - m_lastSunnyConditionsFrame;
                // Each time another full polling interval passes without an accepted probe, the
                // burst grows by one frame, capped at 10.
                if ((deltaSunnyConditionsFrame % m_exposureInfo.SunnyConditionsPollingIntervalFrames == 0) &&
                    (deltaSunnyConditionsFrame != 0) && (m_nbSunnyConditionsFramesToRequest < 10))
                    m_nbSunnyConditionsFramesToRequest++;
                // With an interval of 50 and a burst of 1, frame 50 after the last probe raises
                // the burst to 2, so frames 50 and 51 are requested; if none is accepted, frames
                // 100 to 102 are requested next.
                var requestSunnyConditionsEvaluationFrame = (deltaSunnyConditionsFrame % m_exposureInfo.SunnyConditionsPollingIntervalFrames < m_nbSunnyConditionsFramesToRequest) &&
                                                            (deltaSunnyConditionsFrame != 0);

                // The value -2 marks "no median available"; valid qualities are tested with >= -1
                // below.
                var medianPlateExposureQuality = -2f;
                var medianImageExposureQuality = -2f;
                var exposureIndexToUseForSetup = m_currentExposureIndex;

                if (readExposure >= 0) // Only integrate values in the log expo domain.
                {
                    // Plate quality counts only when a plate was read; otherwise the -2 marker
                    // keeps it out of the plate integrator.
                    var plateExposureQuality = exposureInfo.HasRead ? exposureInfo.PlateExposureQuality : -2f;

                    // Image quality is carried in the AveragePlateExposureQuality field because
                    // both integrators share the same element type.
                    var exposureQualityElement = new ExposureQualityElement
                    {
                        AveragePlateExposureQuality = exposureInfo.ImageExposureQuality,
                        TimeStamp = m_frameCount
                    };

                    // The result stays at -2 until this index's queue holds a full set of samples.
                    medianImageExposureQuality = m_imageQualityIntegrator.QueueAndGetMedianQuality(readExposure, exposureQualityElement);

                    if (plateExposureQuality >= -1)
                    {
                        exposureQualityElement = new ExposureQualityElement
                        {
                            AveragePlateExposureQuality = plateExposureQuality,
                            TimeStamp = m_frameCount
                        };

                        medianPlateExposureQuality = m_plateQualityIntegrator.QueueAndGetMedianQuality(readExposure, exposureQualityElement);
                    }

                    // Only frames taken at the current index can move it; probe frames and frames
                    // at other indexes just feed the integrators.
                    if (readExposure == m_currentExposureIndex)
                    {
                        var framesSinceLastRead = m_frameCount - m_lastReadFrame;
                        // When reads stop, the last reading index is held for
                        // PlateMemoryFramesDarkConditions frames, or for
                        // PlateMemoryFramesSunnyConditions frames when that index lies in the
                        // lower half of the range.
                        if (!exposureInfo.HasRead &&
                            (framesSinceLastRead <= m_exposureInfo.PlateMemoryFramesDarkConditions ||
                             ((m_lastReadIndex < m_nbExposureIndexes / 2) && framesSinceLastRead <= m_exposureInfo.PlateMemoryFramesSunnyConditions)))
                        {
                            // fallback to last read where center was good
                            UpdateCurrentExposureIndex(m_lastReadIndex);
                        }
                        else
                        {
                            if (!exposureInfo.HasRead && m_sunnyConditionsArePresent)
                            {
                                // In sunny conditions without a read, the index jumps straight to
                                // one of two dark indexes, 5 or 12 with 100 indexes, instead of
                                // stepping.
                                var exposureIndex = m_nbExposureIndexes / 20;
                                var exposureIndex2 = m_nbExposureIndexes / 8;
                                var image_exposure_quality_at_exposure_index = m_imageQualityIntegrator.GetMedianQuality(exposureIndex);
                                var newExposureIndex = exposureIndex;
                                // If the median image quality at the darker index is known and no
                                // better than the large-increment threshold, that index is too
                                // dark, so the brighter one is chosen and old samples at the
                                // darker index are dropped so its median is rebuilt from fresh
                                // frames.
                                if (image_exposure_quality_at_exposure_index >= -1 &&
                                    image_exposure_quality_at_exposure_index <= m_exposureInfo.QualityThresholdForLargeIncrement)
                                {
                                    newExposureIndex = exposureIndex2;
                                    var timeLimit = m_frameCount - m_exposureInfo.ImageMemoryFrames;
                                    m_imageQualityIntegrator.FlushOld(exposureIndex, timeLimit);
                                }
                                UpdateCurrentExposureIndex(newExposureIndex);
                            }
                            else if (medianPlateExposureQuality >= -1)
                            {
                                // The plate median is preferred over the image median because it
                                // is only fed by frames where a plate was read.
                                AdjustExposureIndex(medianPlateExposureQuality, exposureInfo.HasRead);
                            }
                            else if (medianImageExposureQuality >= -1)
                            {
                                AdjustExposureIndex(medianImageExposureQuality, exposureInfo.HasRead);
                            }
                        }
                        // Picks up whatever index the branches above chose; when the frame was not
                        // at the current index, the setup index stays at the unchanged current
                        // one.
                        exposureIndexToUseForSetup = m_currentExposureIndex;
                    }
                }

                // Generate image exposure to use.
                if (requestSunnyConditionsEvaluationFrame)
                {
                    // A requested probe frame overrides the chosen index for this capture only;
                    // m_currentExposureIndex is left as it is.
                    exposureIndexToUseForSetup = m_sunnyConditionsEvaluationIndex;
                }

                // Autoiris.
                var NewIrisValue = AdjustIris(exposureInfo);

                // Called on every accepted frame, including frames from other indexes, so the
                // camera always receives a fresh setting.
                m_camera.SetExposureByAutoExposure(exposureIndexToUseForSetup, NewIrisValue);

                ExposureCustomField = GenerateInformationForCustomField(exposureInfo);

                // The column order matches s_LogExtraInformationHeader; the two -2 markers show up
                // as -2.00 when no median was available.
                var logExtraInformation = String.Format("{0,8:0.00} {1,8:0.00} {2,3} {3,3} {4,8}",
                                                        medianPlateExposureQuality, medianImageExposureQuality,
                                                        m_lastBottom1PercentGrey, m_lastTop1PercentGrey,
                                                        m_sunnyConditionsArePresent ? "Sunny" : "NotSunny");
                LogForLogViewer(exposureInfo, m_currentExposureIndex, NewIrisValue, logExtraInformation);
            }
        }

        /// <summary>
        /// Writes an empty element named after the class, so no integrator or sunny-condition state
        /// is saved.
        /// </summary>
        protected override void SaveState(XmlWriter xmlWriter)
        {
            lock (m_lock)
            {
                xmlWriter.WriteStartElement(nameof(QualityBasedAutoExposure));
                xmlWriter.WriteEndElement();
            }
        }

        #region Private members

        /// <summary>
        /// Column names for the extra log fields, in the same order as the format string in
        /// SetExposure.
        /// </summary>
        private static readonly String s_LogExtraInformationHeader = String.Format("{0} {1} {2} {3} {4}",
                                                                            "medianPlateExposureQuality", "medianImageExposureQuality",
                                                                            "m_lastBottom1PercentGrey", "m_lastTop1PercentGrey", "m_sunnyConditionsArePresent");

        /// <summary>
        /// Keeps, for each exposure index, a FIFO of the last queueLength quality samples and
        /// reports their median only once the FIFO is full.
        /// </summary>
        private class QualityIntegrator
        {
            public QualityIntegrator(Int32 nbExposureIndexes, Int32 queueLength)
            {
                m_queueLength = queueLength;

                // One sort buffer is reused by every median call, so calls must not overlap; the
                // enclosing class only calls it under m_lock.
                m_pastQualityVector = new Single[m_queueLength];

                m_queues = new Queue<ExposureQualityElement>[nbExposureIndexes];
                for (var i = 0; i < nbExposureIndexes; i++)
                {
                    m_queues[i] = new Queue<ExposureQualityElement>(m_queueLength);
                }
            }

            public void Clear()
            {
                foreach (var q in m_queues)
                {
                    q.Clear();
                }
            }

            /// <summary>
            /// Drops samples older than timeLimit from the front of one index's queue; samples go
            /// in by rising frame count, so it stops at the first recent one. Any removal leaves
            /// the queue short, so its median reads -2 until it refills.
            /// </summary>
            public void FlushOld(Int32 exposureIndex, Int64 timeLimit)
            {
                var q = m_queues[exposureIndex];
                if (q.Count == 0)
                {
                    return;
                }

                var old = q.Peek();
                while (old.TimeStamp < timeLimit)
                {
                    q.Dequeue();
                    if (q.Count == 0)
                    {
                        break;
                    }
                    old = q.Peek();
                }
            }

            /// <summary>
            /// Once the queue is full, the oldest sample is removed before the new one is added, so
            /// the length never goes past queueLength.
            /// </summary>
            public Single QueueAndGetMedianQuality(Int32 exposureIndex, ExposureQualityElement exposureQualityElement)
            {
                var q = m_queues[exposureIndex];

                if (q.Count == m_queueLength)
                {
                    q.Dequeue();
                }

                q.Enqueue(exposureQualityElement);

                return GetMedianQuality(exposureIndex);
            }

            public Single GetMedianQuality(Int32 exposureIndex)
            {
                var medianPlateExposureQuality = -2f;

                var q = m_queues[exposureIndex];
                if (q.Count == m_queueLength)
                {
                    var i = 0;
                    foreach (var value in q)
                    {
                        m_pastQualityVector[i++] = value.AveragePlateExposureQuality;
                    }

                    Array.Sort(m_pastQualityVector);
                    // With five samples sorted to [-0.5, 0, 0.1, 0.2, 0.3], index 5 / 2 = 2 gives
                    // 0.1; with an even length the upper of the two middle values is taken.
                    medianPlateExposureQuality = m_pastQualityVector[m_queueLength / 2];
                }

                return medianPlateExposureQuality;
            }

            private readonly Int32 m_queueLength;
            private readonly Queue<ExposureQualityElement>[] m_queues;
            private readonly Single[] m_pastQualityVector;
        }

        /// <summary>
        /// One sunny-or-not verdict tagged with the frame count it was measured at.
        /// </summary>
        public class SunnyConditionsElement
        {
            public Boolean SunnyConditions;
            public Int64 TimeStamp;
        }

        /// <summary>
        /// This class integrates sunny conditions evaluations done at an exposure of reflectance1.
        /// There is a minimum interval between evaluations within the list.
        /// </summary>
        private class SunnyConditionsIntegrator
        {
            /// <summary>
            /// A circular buffer of at least one slot, where m_index points at the most recently
            /// accepted element and -1 means empty.
            /// </summary>
            public SunnyConditionsIntegrator(Int32 queueLength, Int32 minInterval)
            {
                m_queueLength = Math.Max(1, queueLength);
                m_queue = new SunnyConditionsElement[m_queueLength];
                m_minInterval = minInterval;
            }

            public void Clear()
            {
                Array.Clear(m_queue, 0, m_queueLength);
                m_index = -1;
            }

            /// <summary>
            /// The first element is always accepted; later ones only if at least minInterval frames
            /// separate them from the latest accepted element, in which case they overwrite the
            /// oldest slot.
            /// </summary>
            public Boolean Queue(SunnyConditionsElement newElement)
            {
                if (m_index == -1)
                {
                    // first element
                    m_index = 0;
                    m_queue[m_index] = newElement;
                    return true;
                }

                var oldElement = m_queue[m_index];

                if ((newElement.TimeStamp - oldElement.TimeStamp) >= m_minInterval)
                {
                    m_index++;
                    m_index %= m_queueLength;
                    m_queue[m_index] = newElement;
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Counts only filled slots, and a tie gives false, so 3 sunny against 2 not sunny
            /// means sunny but 2 against 2 does not.
            /// </summary>
            public Boolean GetMajority()
            {
                int sunnyConditionsCount = 0, notSunnyConditionsCount = 0;
                foreach (var element in m_queue)
                {
                    if (element != null)
                    {
                        if (element.SunnyConditions)
                        {
                            sunnyConditionsCount++;
                        }
                        else
                        {
                            notSunnyConditionsCount++;
                        }
                    }
                }

                return sunnyConditionsCount > notSunnyConditionsCount;
            }

            /// <summary>
            /// Returns 0 while empty, which matches the initial value of
            /// m_lastSunnyConditionsFrame.
            /// </summary>
            public Int64 GetLatestTimeStamp()
            {
                if (m_index == -1)
                {
                    return 0;
                }

                var element = m_queue[m_index];
                return element.TimeStamp;
            }

            private readonly Int32 m_queueLength;
            private readonly SunnyConditionsElement[] m_queue;
            private readonly Int32 m_minInterval;
            private Int32 m_index = -1;
        }

        /// <summary>
        /// After a read, the index moves by at most one step. Without one, it can take larger steps
        /// whose size depends on how long reads have stopped and where the index sits in the range.
        /// The result is clamped before it is applied.
        /// </summary>
        private void AdjustExposureIndex(Single exposureQuality, Boolean isRead)
        {
            var newExposureIndex = m_currentExposureIndex;
            if (isRead)
            {
                if (exposureQuality < m_exposureInfo.QualityThresholdForSmallIncrement)
                {
                    newExposureIndex++;
                }
                else if (exposureQuality > m_exposureInfo.QualityThresholdForSmallDecrement)
                {
                    newExposureIndex--;
                }
            }
            else
            {
                var framesSinceLastRead = m_frameCount - m_lastReadFrame;

                // Large increments are staged: with 100 indexes and
                // NoLargeIncrementsFramesWhenNoRead at 40, index 20 after 50 frames without a read
                // adds LargeDelta, index 30 after 25 frames adds MediumDelta, any index after 15
                // frames adds SmallDelta, and otherwise the step is 1.
                if (exposureQuality < m_exposureInfo.QualityThresholdForLargeIncrement)
                {
                    // Cap excursions by letting a few incremental steps pass before resuming large incremental steps.
                    if (m_currentExposureIndex < m_nbExposureIndexes / 4 &&
                        framesSinceLastRead > m_exposureInfo.NoLargeIncrementsFramesWhenNoRead)
                    {
                        newExposureIndex += m_exposureInfo.LargeDelta;
                    }
                    else if (m_currentExposureIndex < m_nbExposureIndexes / 2 && // 2x
                         framesSinceLastRead > m_exposureInfo.NoLargeIncrementsFramesWhenNoRead / 2)
                    {
                        newExposureIndex += m_exposureInfo.MediumDelta;
                    }
                    else if (framesSinceLastRead > m_exposureInfo.NoLargeIncrementsFramesWhenNoRead / 4)
                    {
                        newExposureIndex += m_exposureInfo.SmallDelta;
                    }
                    else
                    {
                        newExposureIndex++;
                    }
                }
                else if (exposureQuality < m_exposureInfo.QualityThresholdForSmallIncrement)
                {
                    newExposureIndex++;
                }
                else if (exposureQuality > m_exposureInfo.QualityThresholdForLargeDecrement)
                {
                    // Large decreases scale with position: with 100 indexes, index 75 and up
                    // subtracts LargeDelta, 50 to 74 subtracts MediumDelta, and anything lower
                    // subtracts SmallDelta.
                    if (m_currentExposureIndex >= 3 * m_nbExposureIndexes / 4)
                    {
                        newExposureIndex -= m_exposureInfo.LargeDelta;
                    }
                    else if (m_currentExposureIndex >= m_nbExposureIndexes / 2)
                    {
                        newExposureIndex -= m_exposureInfo.MediumDelta;
                    }
                    else
                    {
                        newExposureIndex -= m_exposureInfo.SmallDelta;
                    }
                }
                else if (exposureQuality > m_exposureInfo.QualityThresholdForSmallDecrement)
                {
                    newExposureIndex--;
                }
            }

            // The deltas can overshoot either end, so the index is clamped to [0, count - 1]
            // before use.
            if (newExposureIndex < 0)
            {
                newExposureIndex = 0;
            }

            if (newExposureIndex >= m_nbExposureIndexes)
            {
                newExposureIndex = m_nbExposureIndexes - 1;
            }

            UpdateCurrentExposureIndex(newExposureIndex);
        }

        /// <summary>
        /// Updates the current exposure index by flushing old plate integrators if appropriate.
        /// </summary>
        private void UpdateCurrentExposureIndex(Int32 newIndex)
        {
            // Flush images integrators if threshold time reached.
            if (newIndex != m_currentExposureIndex)
            {
                // Flushing happens only on an actual index change; at frame 1000 with
                // ImageMemoryFrames at 300, image samples at the new index older than frame 700
                // are dropped so stale medians from an earlier visit do not steer the next step.
                var timeLimit = m_frameCount - m_exposureInfo.ImageMemoryFrames;
                m_imageQualityIntegrator.FlushOld(newIndex, timeLimit);

                // Flush plate quality integrators if threshold time reached.
                var oldTimeLimit = m_frameCount - m_exposureInfo.PlateMemoryFramesSunnyConditions;
                m_plateQualityIntegrator.FlushOld(newIndex, oldTimeLimit);
            }

            // update.
            m_currentExposureIndex = newIndex;
        }

        /// <summary>
        /// The current exposure index.
        /// </summary>
        private Int32 m_currentExposureIndex;

        /// <summary>
        /// The number of exposure indices.
        /// </summary>
        private readonly Int32 m_nbExposureIndexes;

        /// <summary>
        /// Used for locking
        /// </summary>
        private readonly Object m_lock = new Object();

        /// <summary>
        /// Incremented for each frame evaluated in the methods of this class.
        /// </summary>
        private Int64 m_frameCount;

        /// <summary>
        /// The integrator for image quality.
        /// </summary>
        private readonly QualityIntegrator m_imageQualityIntegrator;

        /// <summary>
        /// The integrator for plate quality.
        /// </summary>
        private readonly QualityIntegrator m_plateQualityIntegrator;

        /// <summary>
        /// The frame count of when a plate has last been read.
        /// </summary>
        private Int64 m_lastReadFrame;

        /// <summary>
        /// The index where a plate was last read.
        /// </summary>
        private Int32 m_lastReadIndex;

        /// <summary>
        /// The last bottom 1% meaurement.
        /// </summary>
        private Int32 m_lastBottom1PercentGrey;

        /// <summary>
        /// The last top 1% meaurement.
        /// </summary>
        private Int32 m_lastTop1PercentGrey;

        /// <summary>
        /// Whether or not sunny conditions are present.
        /// </summary>
        private Boolean m_sunnyConditionsArePresent;

        /// <summary>
        /// Sunny conditions integrator.
        /// </summary>
        private readonly SunnyConditionsIntegrator m_sunnyConditionsIntegrator;

        /// <summary>
        /// The frame count of the last sunny evaluation that was integrated.
        /// </summary>
        private Int64 m_lastSunnyConditionsFrame;

        /// <summary>
        /// The exposure index at which sunny conditions are evaluated.
        /// </summary>
        private readonly Int32 m_sunnyConditionsEvaluationIndex;

        /// <summary>
        /// The number of consecutive probe frames requested at each polling point; SetExposure
        /// grows it up to 10 while probes are missing and resets it to 1 when one arrives.
        /// </summary>
        private Int64 m_nbSunnyConditionsFramesToRequest = 1;

        #endregion
    }
}
