/*
 * Chooses, for each processed frame, the exposure index the camera should use next, by learning
 * which indices produce plate reads. SetExposure is the single entry point. Under one lock it
 * feeds each frame's outcome into a frame-period estimator, a read-driven analyzer that averages
 * or scans after reads, and time-decayed per-index success statistics. It then asks
 * BestExposureIndex for the next index and sends that index, with the iris value, to the camera.
 * When no read is steering, the index comes from smoothed success rates pushed away from indices
 * tried in the last 0.1 s, with the least-tried index taken on one choice in twenty. A latency
 * queue keeps frames whose exposure was picked because of a read out of the statistics, and every
 * helper writes its state as nested XML.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Lantedor.CameraExposureUtilities;
using Lantedor.LicensePlateManagement.PlateReader.Cameras;
using Lantedor.LicensePlateManagement.Logger;

namespace Lantedor.LicensePlateManagement.PlateReader.AutoExposure
{
    /// <summary>
    /// The adaptive state lives in the helper objects below. SetExposure, SaveState and Dispose all
    /// take m_lock before touching them, and the helpers themselves do no locking.
    /// </summary>
    class AdaptiveAutoExposure : AutoExposure, IAutoExposure
    {
        /// <summary>
        /// Reacts to individual reads by averaging the indices of well-exposed reads or by scanning
        /// away from badly exposed ones. Its answer takes priority over the statistics when the
        /// next index is chosen.
        /// </summary>
        private readonly DirectInfluenceReadAnalyzer m_directInfluenceReadAnalyzer;
        /// <summary>
        /// Remembers indices picked because of a read for up to AutoExposureNumFrames later
        /// choices, so frames captured with them are kept out of m_readSuccessRateCalculator.
        /// </summary>
        private readonly IndependenceFromReadTester m_independenceFromReadTester;
        /// <summary>
        /// A 0.1 s window used to discount indices tried very recently when no read steers the
        /// choice.
        /// </summary>
        private readonly PlatePresenceTimeProbabilityFunction m_platePresenceTimeProbabilityFunctionNoRead;
        /// <summary>
        /// A 0.25 s window shared with m_directInfluenceReadAnalyzer; a no-read arriving more than
        /// this long after the last read clears the read-driven state.
        /// </summary>
        private readonly PlatePresenceTimeProbabilityFunction m_platePresenceTimeProbabilityFunctionRead;
        /// <summary>
        /// Recently chosen indices with the time they were chosen for, oldest at the front. The
        /// queue is capped at 50 and trimmed of entries older than the 0.1 s window.
        /// </summary>
        private readonly Queue<ExposureTrial> m_exposureTrials = new Queue<ExposureTrial>();
        private readonly object m_lock = new object();
        /// <summary>
        /// Per-index decayed counts of reads, trials and overexposure; the main source of the
        /// choice when no read steers.
        /// </summary>
        private readonly ReadSuccessRateCalculator m_readSuccessRateCalculator;
        /// <summary>
        /// Estimates the seconds between SetExposure calls, so the next index is chosen for the
        /// time of the next frame.
        /// </summary>
        private readonly RateCalculator m_readResultRateCalculator = new RateCalculator();
        /// <summary>
        /// Number of configured exposure/gain pairs; valid indices run from 0 to m_numExposures -
        /// 1.
        /// </summary>
        private readonly int m_numExposures;
        /// <summary>
        /// Counts down the statistics-driven choices until the next exploratory pick of the
        /// least-used index. It starts at 0, so the very first such choice explores.
        /// </summary>
        private int m_perturbationCountdown;

        /// <summary>
        /// Verdict on a frame that has a read. IsOverExposed steers the scanner toward lower
        /// indices, IsUnderExposed toward higher ones, and IsGood feeds the averaging analyzer
        /// instead.
        /// </summary>
        public enum ExposurePreferenceEnum
        {
            IsGood,
            IsOverExposed,
            IsUnderExposed
        }

        /// <summary>
        /// The base constructor runs first and sets m_exposureInfo, which several helpers read
        /// here. The Count of exposureAndGains sizes every per-index structure.
        /// </summary>
        public AdaptiveAutoExposure(IAutoExposureControllableCamera camera, AutoExposureSettings autoExposureSettings, IList<ExposureAndGain> exposureAndGains, ILogClient logClient, LowOverheadFileLogger loggerForLogViewer, string logPrefix) : base(camera, autoExposureSettings, exposureAndGains, logClient, loggerForLogViewer, logPrefix)
        {
            m_numExposures = exposureAndGains.Count;
            m_readSuccessRateCalculator = new ReadSuccessRateCalculator(m_exposureInfo, m_numExposures);
            // The read window is longer than the no-read window: one read keeps the scanner alive
            // through 0.25 s of frames without reads, while a past trial repels the choice for
            // only 0.1 s.
            m_platePresenceTimeProbabilityFunctionRead = new PlatePresenceTimeProbabilityFunction(0.25);
            m_platePresenceTimeProbabilityFunctionNoRead = new PlatePresenceTimeProbabilityFunction(0.1);
            m_directInfluenceReadAnalyzer = new DirectInfluenceReadAnalyzer(m_exposureInfo, m_numExposures, m_platePresenceTimeProbabilityFunctionRead);
            // Latency is measured in frames, which matches one queue entry per SetExposure call.
            m_independenceFromReadTester = new IndependenceFromReadTester(m_exposureInfo.AutoExposureNumFrames);
            CreateAutoIris(m_numExposures);
        }

        /// <summary>
        /// Writes the final helper state for the log viewer under the lock. Base disposal runs in
        /// finally, so it still happens if that logging throws.
        /// </summary>
        protected override void Dispose(bool disposing)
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
        /// Sets best camera exposure and iris through camera API.
        /// </summary>
        public void SetExposure(AutoExposureInfo exposureInfo)
        {
            // Everything from the statistics update to the camera call runs under m_lock, so
            // frames are processed one at a time and SaveState never sees a half-updated helper.
            lock (m_lock)
            {
                int exposureIndex = exposureInfo.ExposureIndex;

                // Counted before the range checks, so frames with an invalid index still
                // contribute to the frame-period estimate.
                m_readResultRateCalculator.Count(exposureInfo.TimeStamp);
                // An index outside 0..m_numExposures-1 aborts the frame: nothing is learned and no
                // exposure is sent from this call.
                if (exposureIndex < 0)
                {
                    LogForLogViewerAborted(exposureInfo);
                    return;
                }
                if (exposureIndex >= m_numExposures)
                {
                    LogForLogViewerAborted(exposureInfo);
                    return;
                }
                // A read passes its verdict to the read analyzer. A frame without a read only
                // matters to it when the last read is older than 0.25 s, in which case the
                // analyzer clears.
                if (exposureInfo.HasRead)
                {
                    var exposurePreference = ExposurePreferenceRead(exposureInfo);
                    m_directInfluenceReadAnalyzer.AddRead(exposureInfo.TimeStamp, exposureIndex, exposurePreference, exposureInfo.HasLogoRead);
                }
                else
                {
                    m_directInfluenceReadAnalyzer.AddNoRead(exposureInfo.TimeStamp);
                }

                // The tester is queried before BestExposureIndex adds the new choice, so it
                // reflects the recent read-driven choices, which are the ones that could have
                // produced this frame.
                m_readSuccessRateCalculator.Add(exposureInfo.TimeStamp, exposureIndex, exposureInfo.HasRead, exposureInfo.IsOverExposed, exposureInfo.ImageExposureQuality, exposureInfo.PlateExposureQuality, m_independenceFromReadTester.IsExposurePossiblyGeneratedByDirectInfluenceRead(exposureIndex), exposureInfo.HasLogoRead);
                // Chooses for the predicted time of the next frame. With frames every 0.04 s, a
                // frame stamped t picks the index for t + 0.04 s, and that time is also stored
                // with the new trial.
                var bestExposureIndex = BestExposureIndex(exposureInfo.TimeStamp.AddSeconds(m_readResultRateCalculator.PeriodSecond));
                var iris = AdjustIris(exposureInfo);
                m_camera.SetExposureByAutoExposure(bestExposureIndex, iris);
                ExposureCustomField = GenerateInformationForCustomField(exposureInfo);

                LogForLogViewer(exposureInfo, bestExposureIndex, iris);
            }
        }

        /// <summary>
        /// Writes one AdaptiveAutoExposure element containing, in order, the period estimator, the
        /// countdown, the trial queue (oldest first), the read analyzer, the statistics and the
        /// latency tester. It runs under m_lock, so the snapshot falls between frames.
        /// </summary>
        protected override void SaveState(XmlWriter xmlWriter)
        {
            lock (m_lock)
            {
                xmlWriter.WriteStartElement("AdaptiveAutoExposure");

                m_readResultRateCalculator.SaveState(xmlWriter);

                WriteElementWithValue(xmlWriter, "m_perturbationCountdown", m_perturbationCountdown);

                xmlWriter.WriteStartElement("m_exposureTrials");
                foreach (var exposureTrial in m_exposureTrials)
                {
                    exposureTrial.SaveState(xmlWriter);
                }
                xmlWriter.WriteEndElement();

                m_directInfluenceReadAnalyzer.SaveState(xmlWriter);

                m_readSuccessRateCalculator.SaveState(xmlWriter);

                m_independenceFromReadTester.SaveState(xmlWriter);

                xmlWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// This adapted best exposure index. It is adapted by trying new exposures when appropriate.
        /// </summary>
        private int BestExposureIndex(DateTime timeStamp)
        {
            //Adapted by trying new exposures.
            var exposureIndex = m_directInfluenceReadAnalyzer.GetNextIndex();
            // A non-negative index from the read analyzer wins outright and is recorded as
            // read-driven. On those frames the pull-based selection and the countdown are left
            // untouched.
            if (exposureIndex >= 0)
            {
                m_independenceFromReadTester.SetExposureFromDirectInfluenceRead(exposureIndex);
            }
            else
            {
                // Exploration: the countdown is reset to 19 and then decremented 19 times, so one
                // statistics-driven choice in twenty takes the least-tried index and rarely used
                // indices keep getting fresh trials.
                if (m_perturbationCountdown <= 0)
                {
                    exposureIndex = m_readSuccessRateCalculator.LeastUsedExposureIndex();
                    m_perturbationCountdown = 19;
                }
                else
                {
                    exposureIndex = BestExposureIndexNoRead(timeStamp);
                    m_perturbationCountdown--;
                }
                // Each choice not driven by a read drops one entry from the latency queue, so a
                // read-driven index stops counting as possibly read-generated after enough
                // unrelated choices.
                m_independenceFromReadTester.SetExposureUnrelatedToRead();
            }

            // The trial is stamped with the predicted frame time, the same time base that
            // BestExposureIndexNoRead measures from.
            m_exposureTrials.Enqueue(new ExposureTrial(timeStamp, exposureIndex));

            // A hard cap of 50 trials, applied on every choice. The age-based trimming in
            // BestExposureIndexNoRead runs only on statistics-driven choices.
            if (m_exposureTrials.Count > 50)
            {
                m_exposureTrials.Dequeue();
            }

            return exposureIndex;
        }

        /// <summary>
        /// Starts from each index's smoothed success rate and lowers the rates near indices tried
        /// within the last 0.1 s, so consecutive frames spread over neighbouring exposures. Returns
        /// the index with the highest resulting value, the lowest index on ties, or -1 when there
        /// are no exposures.
        /// </summary>
        private int BestExposureIndexNoRead(DateTime timeStamp)
        {
            var ratePullValues = m_readSuccessRateCalculator.AllSmoothedRates();
            // Only the leading run of expired trials is counted for removal. Once a live trial is
            // seen, later expired ones, which can occur only if timestamps go backwards, stay
            // queued.
            int numberOfOldExposureTrialsToRemove = 0;
            bool keepRemovingOldExposureTrials = true;
            foreach (var exposureTrial in m_exposureTrials)
            {
                var timeFromTrialInSeconds = (timeStamp - exposureTrial.TimeStamp).TotalSeconds;
                // A trial stamped after timeStamp is treated as just made, which gives it the full
                // weight of 1.
                if (timeFromTrialInSeconds < 0)
                {
                    timeFromTrialInSeconds = 0;
                }

                // With the 0.1 s window, a trial 0.025 s old weighs 0.75, and one 0.1 s old or
                // older weighs 0 and is skipped.
                var probabilityPlateWasAlreadyThere = m_platePresenceTimeProbabilityFunctionNoRead.ProbabilityPlateWasAlreadyThere(timeFromTrialInSeconds);
                if (probabilityPlateWasAlreadyThere <= 0.0)
                {
                    if (keepRemovingOldExposureTrials)
                    {
                        numberOfOldExposureTrialsToRemove++;
                    }
                    continue;
                }

                keepRemovingOldExposureTrials = false;

                //Make "exposureTrial.ExposureIndex" less preferred.
                const double averageExposureDifference = 3;
                const double maxPull = 0.5;
                for (int exposureIndex = 0; exposureIndex < m_numExposures; exposureIndex++)
                {
                    // A Gaussian in index distance with sigma 3 and peak 0.5. For a trial at index
                    // 5 that is 0.05 s old (weight 0.5), index 5 is scaled by 0.75 and index 8 by
                    // 1 - 0.303 * 0.5 ≈ 0.85. Each factor stays within 0.5..1, so rates shrink but
                    // never change sign.
                    var pullValue = maxPull * Math.Exp(-Math.Pow(exposureIndex - exposureTrial.ExposureIndex, 2.0) /
                                                       (2.0 * Math.Pow(averageExposureDifference, 2)));
                    ratePullValues[exposureIndex] *= (1.0 - pullValue * probabilityPlateWasAlreadyThere);
                }
            }

            // Remove the trial that are too old to ever influence the exposure.
            for (; numberOfOldExposureTrialsToRemove > 0; numberOfOldExposureTrialsToRemove--)
            {
                // Dequeue removes from the front, which is exactly the leading run counted above.
                m_exposureTrials.Dequeue();
            }

            //Select an index not only from read rate but also to maximize new information.
            int exposureIndexWithMaxReadRate = -1;
            // double.MinValue is the most negative double, so any finite rate beats it. The strict
            // > keeps the lowest index among equal values.
            var maxValue = double.MinValue;
            for (int exposureIndex = 0; exposureIndex < m_numExposures; exposureIndex++)
            {
                var readRate = ratePullValues[exposureIndex];
                if (readRate > maxValue)
                {
                    exposureIndexWithMaxReadRate = exposureIndex;
                    maxValue = readRate;
                }
            }

            return exposureIndexWithMaxReadRate;
        }

        /// <summary>
        /// Computes the exposure preference when there is a read. Creates the feedback between
        /// autoexposure and read success.
        /// </summary>
        /// <param name="exposureInfo">the exposure info</param>
        /// <returns>the exposure preference</returns>
        private ExposurePreferenceEnum ExposurePreferenceRead(AutoExposureInfo exposureInfo)
        {
            // Positive when the plate background is brighter than the foreground; it is compared
            // with MaxBadContrast below.
            var averageDifference = exposureInfo.AverageBackground - exposureInfo.AverageForeground;
            // Too bright and we see interference => underexpose.
            if (exposureInfo.AverageForeground > m_exposureInfo.BrightBadForegroundThreshold || exposureInfo.AverageBackground > m_exposureInfo.BrightBadBackgroundThreshold)
            {
                // Brightness is tested first, so a frame that is both too bright and low in
                // contrast counts as overexposed.
                return ExposurePreferenceEnum.IsOverExposed;
            }

            // Not contrasty enough OR Too dark and we are missing the plate => overexpose
            if (averageDifference < m_exposureInfo.MaxBadContrast || exposureInfo.AverageBackground < m_exposureInfo.MinPlateBackgroundThreshold || exposureInfo.LogoExposureQuality < 0)
            {
                // A negative LogoExposureQuality alone is enough to ask for more exposure, even
                // when brightness and contrast pass.
                return ExposurePreferenceEnum.IsUnderExposed;
            }

            // If everything went well, we really don't have to change anything.
            return ExposurePreferenceEnum.IsGood;
        }

        #region Nested class

        /// <summary>
        /// Estimates the mean time between Count calls. It keeps a running average until 100
        /// intervals have been seen, then averages each fresh block of 100 intervals and updates
        /// only at the end of each block.
        /// </summary>
        class RateCalculator
        {
            private const int RateCalculationCount = 100;

            private int m_count;
            private bool m_firstCompleteCountReached;
            private DateTime m_firstTimeStamp;
            private bool m_firstTimeStampInitialized;

            /// <summary>
            /// Zero until the second Count call; SetExposure adds it to the frame timestamp as the
            /// look-ahead.
            /// </summary>
            public double PeriodSecond { get; private set; }

            public void Count(DateTime timeStamp)
            {
                // The first call only anchors the start time, because there is no interval to
                // measure yet.
                if (!m_firstTimeStampInitialized)
                {
                    m_firstTimeStamp = timeStamp;
                    m_firstTimeStampInitialized = true;
                    return;
                }

                m_count++;

                // Example: an anchor at 0 s and the 100th interval ending at 4 s give 0.04 s; the
                // anchor then moves to 4 s and the count restarts at 0.
                if (m_count == RateCalculationCount)
                {
                    CalculatePeriod(timeStamp);
                    m_firstTimeStamp = timeStamp;
                    m_count = 0;
                    m_firstCompleteCountReached = true;
                }

                // Before the first full block, the period follows every interval; one interval of
                // 0.04 s gives 0.04 s. Once the flag is set, this running update stops for good.
                if (!m_firstCompleteCountReached)
                {
                    CalculatePeriod(timeStamp);
                }
            }

            public void SaveState(XmlWriter xmlWriter)
            {
                xmlWriter.WriteStartElement("RateCalculator");
                WriteElementWithValue(xmlWriter, "m_firstTimeStampInitialized", m_firstTimeStampInitialized);
                WriteElementWithValue(xmlWriter, "m_firstCompleteCountReached", m_firstCompleteCountReached);
                WriteElementWithValue(xmlWriter, "m_firstTimeStamp", m_firstTimeStamp);
                WriteElementWithValue(xmlWriter, "m_count", m_count);
                WriteElementWithValue(xmlWriter, "PeriodSecond", PeriodSecond);
                xmlWriter.WriteEndElement();
            }

            private void CalculatePeriod(DateTime timeStamp)
            {
                // Only ever called with m_count of at least 1, because the block-end call comes
                // before the reset. A negative elapsed time, from a clock moving back, clamps to
                // 0.
                PeriodSecond = (timeStamp - m_firstTimeStamp).TotalSeconds / m_count;
                if (PeriodSecond < 0)
                { // Never.
                    PeriodSecond = 0;
                }
            }
        }

        //Class to manage inferring plate presence when an exposure trial did not give any read. 
        private class PlatePresenceTimeProbabilityFunction
        {
            /// <summary>
            /// Both the average presence time and the point at which the probability reaches zero.
            /// </summary>
            private readonly double m_averagePresenceTimeSeconds;

            /// <summary>
            /// Equal to the average presence time, so the probability falls linearly from 1 at time
            /// 0 to 0 at this time.
            /// </summary>
            public double MaxPlatePresenceTime
            {
                get
                {
                    // No read will not change the exposure because they are probably noise.
                    return m_averagePresenceTimeSeconds;
                }
            }

            public PlatePresenceTimeProbabilityFunction(double averagePresenceTimeSeconds)
            {
                m_averagePresenceTimeSeconds = averagePresenceTimeSeconds;
            }

            /// <summary>
            /// Expects a non-negative time; callers clamp negative values, which would otherwise
            /// give more than 1.
            /// </summary>
            public double ProbabilityPlateWasAlreadyThere(double timeSeconds)
            {
                if (timeSeconds > MaxPlatePresenceTime)
                {
                    return 0.0;
                }

                // Example with 0.25 s: a time of 0.1 s gives 0.6.
                return 1.0 - timeSeconds / m_averagePresenceTimeSeconds;
            }
        }

        //Manage scanning exposures when the result is in the read.
        private sealed class DirectInfluenceReadAnalyzer
        {
            private readonly GoodExposureReadAnalyzer m_goodExposureReadAnalyzer;
            private readonly PlatePresenceTimeProbabilityFunction m_platePresenceTimeProbabilityFunction;
            private readonly ScannerFromRead m_scannerFromRead;
            /// <summary>
            /// MinValue until the first read and after each reset. A no-read in that state is far
            /// outside the window and simply resets again, which changes nothing.
            /// </summary>
            private DateTime m_mostRecentReadTimestamp = DateTime.MinValue;

            /// <summary>
            /// Uses the 0.25 s read window shared with the outer class; exposureInfo is only passed
            /// on to the scanner.
            /// </summary>
            public DirectInfluenceReadAnalyzer(AutoExposureSettings exposureInfo, int numExposures, PlatePresenceTimeProbabilityFunction platePresenceTimeProbabilityFunction)
            {
                m_goodExposureReadAnalyzer = new GoodExposureReadAnalyzer();
                m_scannerFromRead = new ScannerFromRead(exposureInfo, numExposures);
                m_platePresenceTimeProbabilityFunction = platePresenceTimeProbabilityFunction;
            }

            /// <summary>
            /// Adds a noread: Ignore if the plate is already there. If we are past the time the plate was there, then remove all information and restart the process.
            /// </summary>
            /// <param name="timestamp">The timestamp of the plate that was set.</param>
            public void AddNoRead(DateTime timestamp)
            {
                // Seconds since the last read; measured from MinValue this is huge, so the reset
                // below fires.
                var timeFromRead = (timestamp - m_mostRecentReadTimestamp).TotalSeconds;
                if (timeFromRead < 0) // We have recalibrated by Premier/Security Center.
                {
                    timeFromRead = 0;
                }

                // More than 0.25 s without a read ends the read-driven phase. Averages and scanner
                // state are discarded, and the choice falls back to the statistics.
                if (timeFromRead > m_platePresenceTimeProbabilityFunction.MaxPlatePresenceTime)
                {
                    Reset();
                }
            }

            /// <summary>
            /// Evaluate preference.
            /// Create a feedback with autoexposure.
            /// </summary>
            /// <param name="exposureIndex">The exposure index in which the read was made.</param>
            /// <param name="exposurePreference">The preference.</param>
            public void AddRead(DateTime timestamp, int exposureIndex, ExposurePreferenceEnum exposurePreference, bool isLogoRead)
            {
                // Every read, good or bad, refreshes the 0.25 s window that keeps the read-driven
                // state alive.
                m_mostRecentReadTimestamp = timestamp;
                // A good read feeds only the averager and a bad one starts or extends a scan; the
                // same read never goes to both.
                if (exposurePreference == ExposurePreferenceEnum.IsGood)
                {
                    m_goodExposureReadAnalyzer.Add(exposureIndex, isLogoRead);
                }
                else
                {
                    m_scannerFromRead.Add(exposureIndex, exposurePreference);
                }
            }

            /// <summary>
            /// Get the next index, there's no read rates computed
            /// </summary>
            /// <returns>The next index, or -1 if there is none.</returns>
            public int GetNextIndex()
            {
                // An average from good reads overrides any scan. The scanner moves only when it is
                // asked, so while the averager answers, the scan stays where it is.
                int nextIndex = m_goodExposureReadAnalyzer.GetNextIndex();
                if (nextIndex != -1)
                {
                    return nextIndex;
                }

                return m_scannerFromRead.GetNextIndex();
            }


            /// <summary>
            /// Called when reads time out. The scanner only becomes inactive, so the next bad read
            /// starts a fresh scan from its own index.
            /// </summary>
            public void Reset()
            {
                m_mostRecentReadTimestamp = DateTime.MinValue;
                m_goodExposureReadAnalyzer.Reset();
                m_scannerFromRead.Reset();
            }

            public void SaveState(XmlWriter xmlWriter)
            {
                xmlWriter.WriteStartElement("DirectInfluenceReadAnalyzer");
                m_goodExposureReadAnalyzer.SaveState(xmlWriter);
                m_scannerFromRead.SaveState(xmlWriter);
                WriteElementWithValue(xmlWriter, "m_mostRecentReadTimestamp", m_mostRecentReadTimestamp);
                xmlWriter.WriteEndElement();
            }

            /// <summary>
            /// Calculates an exposure index from exposures that produced a good read.
            /// It uses the fact that when the Exposure is good, there is a feedback
            /// between autoexposure and exposures producing good read.
            /// </summary>
            private sealed class GoodExposureReadAnalyzer
            {
                /// <summary>
                /// Becomes true at the first logo read and stays true until Reset, so only that
                /// first logo read clears the sums.
                /// </summary>
                private bool m_isLogoRead;

                /// <summary>
                /// Count of accepted reads, stored as a double; zero means there is no answer.
                /// </summary>
                private double m_sumDenominator;
                private double m_sumGoodExposureIndex;

                public void Add(int exposureIndex, bool isLogoRead)
                {
                    // Example: non-logo reads at 3 and 5, then a logo read at 8, leave the sums at
                    // 8 / 1. A later non-logo read at 6 gives 14 / 2 = 7.
                    if (!m_isLogoRead && isLogoRead)
                    {
                        m_isLogoRead = true;
                        // Forget previous values since we give more importance to Logo reads.
                        m_sumGoodExposureIndex = 0;
                        m_sumDenominator = 0;
                    }

                    m_sumGoodExposureIndex += exposureIndex;
                    m_sumDenominator += 1;
                }

                public int GetNextIndex()
                {
                    if (m_sumDenominator == 0)
                    {
                        return -1;
                    }

                    // Math.Round rounds half to even by default, so an average of 3.5 gives 4 and
                    // 2.5 gives 2.
                    return (int)Math.Round(m_sumGoodExposureIndex / m_sumDenominator);
                }

                public void Reset()
                {
                    m_sumGoodExposureIndex = m_sumDenominator = 0;
                    m_isLogoRead = false;
                }

                public void SaveState(XmlWriter xmlWriter)
                {
                    xmlWriter.WriteStartElement("GoodExposureReadAnalyzer");
                    WriteElementWithValue(xmlWriter, "m_sumGoodExposureIndex", m_sumGoodExposureIndex);
                    WriteElementWithValue(xmlWriter, "m_sumDenominator", m_sumDenominator);
                    WriteElementWithValue(xmlWriter, "m_isLogoRead", m_isLogoRead);
                    xmlWriter.WriteEndElement();
                }
            }

            /// <summary>
            /// Turns one badly exposed read into a walk away from it. Starting at the read's index,
            /// it steps one index per request in the corrected direction for a quarter of the
            /// range, then returns the index beside the latest bad read until reset or the next bad
            /// read.
            /// </summary>
            private sealed class ScannerFromRead
            {
                private readonly AutoExposureSettings m_exposureInfo;
                private readonly int m_numExposures;
                /// <summary>
                /// The latest bad read's index moved one step in the corrected direction and
                /// clipped to the range; returned once the scan has ended.
                /// </summary>
                private int m_betterReadIndex;
                private int m_currentIndex;

                /// <summary>
                /// -1 moves toward lower indices (overexposed) and +1 toward higher ones
                /// (underexposed); always taken from the most recent bad read.
                /// </summary>
                private int m_direction;
                /// <summary>
                /// Target of the scan. It is not clipped, so it can lie outside the range;
                /// UpdateState then stops the scan at the edge instead.
                /// </summary>
                private int m_endIndex;
                /// <summary>
                /// Defaults to Inactive, so GetNextIndex returns -1 until the first bad read.
                /// </summary>
                private State m_state;

                public ScannerFromRead(AutoExposureSettings exposureInfo, int numExposures)
                {
                    m_exposureInfo = exposureInfo;
                    m_numExposures = numExposures;
                }

                public void Add(int exposureIndex, ExposurePreferenceEnum exposurePreference)
                {
                    // Rejects out-of-range indices; SetExposure has already filtered these out
                    // before the read reaches here.
                    if (exposureIndex < 0 || exposureIndex >= m_numExposures)
                    {
                        throw new ArgumentException("Invalid exposureIndex");
                    }
                    // An IsGood preference throws inside the helper; AddRead sends good reads to
                    // the averager, so they do not arrive here.
                    m_direction = DirectionAccordingToExposurePreference(exposurePreference);

                    //Move gradually, so we do not risk over or under-expose. This is heuristic.
                    int moveToExplore = m_numExposures / 4;
                    // Example: 12 exposures give a span of 3, and fewer than 4 exposures still
                    // give a span of 1.
                    if (moveToExplore < 1)
                    {
                        moveToExplore = 1;
                    }

                    // Example: an underexposed read at index 5 with 12 exposures aims at index 8.
                    int pretendedEndIndex = exposureIndex + m_direction * moveToExplore;
                    // From Inactive or AtBetterReadIndex, a new scan starts at the read's own
                    // index. GetNextIndex then returns 6, 7 and 8, and switches to
                    // AtBetterReadIndex on reaching 8.
                    if (m_state != State.Scanning)
                    {
                        m_endIndex = pretendedEndIndex;
                        m_currentIndex = exposureIndex;
                        m_state = State.Scanning;
                    }
                    else
                    {
                        //We are changing end index.
                        if (m_direction * pretendedEndIndex > m_direction * m_endIndex)
                        {
                            // Multiplying by the direction turns "further along" into one
                            // comparison for both directions. The end only moves further; in the
                            // example, a new read at 6 moves the end from 8 to 9. After a
                            // direction change, the new direction is compared against an end set
                            // for the old one.
                            m_endIndex = pretendedEndIndex;
                        }

                        //Retarget current index. Fresh information is useful. However, it could make the exposure go back and forth when contrast is decreasing instead of exposure.
                        if (m_direction * exposureIndex > m_direction * m_currentIndex)
                        {
                            // The current index likewise jumps only forward, to a read further
                            // along the scan, and never back.
                            m_currentIndex = exposureIndex;
                        }
                    }

                    // Recomputed on every bad read, so the final resting index follows the latest
                    // read.
                    m_betterReadIndex = ClipIndex(exposureIndex + m_direction);
                }

                public int GetNextIndex()
                {
                    // Each call made while Scanning advances the scan by one index, so the walk
                    // moves one step per frame.
                    switch (m_state)
                    {
                        case State.Inactive:
                            return -1;
                        // Returns the same index on every call until Reset or a new bad read.
                        case State.AtBetterReadIndex:
                            // Fresh information is used for reads.
                            return m_betterReadIndex;
                        case State.Scanning:
                            // Clipping keeps each step in range; at an edge the index stays put
                            // and UpdateState ends the scan.
                            m_currentIndex = ClipIndex(m_currentIndex + m_direction);
                            UpdateState();
                            return m_currentIndex;
                    }

                    return -1;
                }

                public void Reset()
                {
                    // Only the state is cleared. The next Add overwrites the indices because it
                    // starts from a state other than Scanning.
                    m_state = State.Inactive;
                }

                public void SaveState(XmlWriter xmlWriter)
                {
                    xmlWriter.WriteStartElement("ScannerFromRead");
                    WriteElementWithValue(xmlWriter, "m_state", m_state);
                    WriteElementWithValue(xmlWriter, "m_endIndex", m_endIndex);
                    WriteElementWithValue(xmlWriter, "m_currentIndex", m_currentIndex);
                    WriteElementWithValue(xmlWriter, "m_direction", m_direction);
                    WriteElementWithValue(xmlWriter, "m_betterReadIndex", m_betterReadIndex);
                    xmlWriter.WriteEndElement();
                }

                private static int DirectionAccordingToExposurePreference(ExposurePreferenceEnum exposurePreference)
                {
                    switch (exposurePreference)
                    {
                        case ExposurePreferenceEnum.IsOverExposed:
                            return -1;
                        case ExposurePreferenceEnum.IsUnderExposed:
                            return 1;
                        default:
                            // This would mean the direction is unknown, which is impossible.
                            throw new Exception("Why do we use a Scanner from read that is correctly exposed?");
                    }
                }

                // We use the convention that the final exposure index clipping. This means two reads may be made on the final exposure.
                private int ClipIndex(int exposureIndex)
                {
                    // Example with 12 exposures: -1 becomes 0 and 13 becomes 11.
                    exposureIndex = Math.Max(exposureIndex, 0);
                    exposureIndex = Math.Min(exposureIndex, m_numExposures - 1);
                    return exposureIndex;
                }

                private void UpdateState()
                {
                    // Reaching the target ends the scan; the next call returns m_betterReadIndex.
                    if (m_currentIndex == m_endIndex)
                    {
                        m_state = State.AtBetterReadIndex;
                        return;
                    }

                    // In case endIndex is not at edge.
                    if (m_direction > 0)
                    {
                        // Covers a target beyond either edge. The clipped walk could never equal
                        // m_endIndex, so reaching the last or the first index also ends the scan.
                        if (m_currentIndex >= m_numExposures - 1)
                        {
                            m_state = State.AtBetterReadIndex;
                            return;
                        }
                    }
                    else
                    {
                        if (m_currentIndex <= 0)
                        {
                            m_state = State.AtBetterReadIndex;
                        }
                    }
                }

                /// <summary>
                /// Inactive gives no answer, Scanning walks toward m_endIndex, and
                /// AtBetterReadIndex holds beside the latest bad read.
                /// </summary>
                private enum State
                {
                    Inactive,
                    AtBetterReadIndex,
                    Scanning
                }
            }
        }

        /// <summary>
        /// The independence from read tester specializes on exposures that could be caused by read. If -1 the read was actually able to have an influence on exposure.
        /// </summary>
        class IndependenceFromReadTester
        {
            /// <summary>
            /// One entry per read-driven choice, oldest first, holding at most m_maxLatency
            /// entries.
            /// </summary>
            private readonly Queue<int> m_exposureIndicesSetByDirectInfluenceRead;
            /// <summary>
            /// Number of later choices during which a read-driven index can still appear in an
            /// incoming frame.
            /// </summary>
            private readonly int m_maxLatency;

            /// <summary>
            /// There is a maximum latency: 
            /// 1 frame source
            /// Overhead+Stabilisation frames read in dual mode (the first one that matters is Overhead+stabilisation+1
            /// 1 frame D6 read on the next read
            /// No maximum latency is in principle enough with prerecorded
            /// </summary>
            public IndependenceFromReadTester(int maxLatency)
            {
                // With a latency of 0, each enqueued index is dropped at once, so no frame is
                // treated as read-generated.
                m_maxLatency = maxLatency;
                m_exposureIndicesSetByDirectInfluenceRead = new Queue<int>(maxLatency);
            }

            /// <summary>
            /// Matches by index value only. A frame at index 7 is excluded if any queued
            /// read-driven choice was 7, whichever choice actually produced it.
            /// </summary>
            public bool IsExposurePossiblyGeneratedByDirectInfluenceRead(int exposureIndex)
            {
                return m_exposureIndicesSetByDirectInfluenceRead.Contains(exposureIndex);
            }

            public void SaveState(XmlWriter xmlWriter)
            {
                xmlWriter.WriteStartElement("IndependenceFromReadTester");
                WriteElementWithValueTypeArray(xmlWriter, "m_exposureIndicesSetByDirectInfluenceRead", m_exposureIndicesSetByDirectInfluenceRead);
                xmlWriter.WriteEndElement();
            }

            /// <summary>
            /// Sets the exposure of a read result that should influence.
            /// </summary>
            /// <param name="exposureIndex">the exposure of the read</param>
            public void SetExposureFromDirectInfluenceRead(int exposureIndex)
            {
                // Example with maxLatency 3: read-driven choices 4, 5, 6 and 7 leave 5, 6 and 7
                // queued.
                m_exposureIndicesSetByDirectInfluenceRead.Enqueue(exposureIndex);
                if (m_exposureIndicesSetByDirectInfluenceRead.Count > m_maxLatency)
                {
                    m_exposureIndicesSetByDirectInfluenceRead.Dequeue();
                }
            }

            public void SetExposureUnrelatedToRead()
            {
                // Drains one entry per unrelated choice, so maxLatency unrelated choices in a row
                // empty the queue.
                if (m_exposureIndicesSetByDirectInfluenceRead.Count > 0)
                {
                    m_exposureIndicesSetByDirectInfluenceRead.Dequeue();
                }
            }
        }

        /// <summary>
        /// This class's purpose is to analyze the read rates of the different exposure indices.
        /// </summary>
        class ReadSuccessRateCalculator
        {
            /// <summary>
            /// The statistics lose half their weight for every 60 s of timestamp difference between
            /// Add calls.
            /// </summary>
            private const double HalfLifeSeconds = 60;

            /// <summary>
            /// Always 0 here, so exposure indices and statistic slots coincide.
            /// </summary>
            private readonly int m_minAutoExposureIndex;
            private readonly int m_numExposures;
            /// <summary>
            /// 0.0625 reads out of 0.0625 trials in each slot: a weak prior with a rate of 1.0 that
            /// real trials quickly outweigh and that decay pulls the totals back toward.
            /// </summary>
            private readonly double m_pullValue;
            /// <summary>
            /// Gaussian weights indexed by offset + m_numExposures.
            /// </summary>
            private readonly double[] m_smoothFunction;
            private readonly Statistics[] m_statistics;
            private DateTime m_statisticsTime;

            // Constructors
            public ReadSuccessRateCalculator(AutoExposureSettings exposureInfo, int numExposures)
            {
                m_minAutoExposureIndex = 0;
                m_numExposures = numExposures;
                int numStatistics = numExposures;
                m_pullValue = Math.Pow(0.5, 4); // Value with which we prepopulate success rates.
                m_statistics = new Statistics[numStatistics];
                for (int autoExposureIndex = 0; autoExposureIndex < m_statistics.Length; autoExposureIndex++)
                {
                    m_statistics[autoExposureIndex] = new Statistics(m_pullValue);
                }

                // It is equal to 1.0 when the index is at its center.
                var centerIndex = numStatistics;
                // The length is 2n + 1, so every offset from -n to +n has a weight.
                m_smoothFunction = new double[centerIndex * 2 + 1];
                const double sigma = 0.15;
                // Example with 20 exposures: sigma is 0.15 * 20 = 3 indices, so a neighbour 3 away
                // weighs exp(-0.5) ≈ 0.61 and one 6 away about 0.14.
                var squaredSigma = Math.Pow(m_numExposures * sigma, 2);
                for (var i = 0; i < m_smoothFunction.Length; i++)
                {
                    m_smoothFunction[i] = Math.Exp(-Math.Pow(i - centerIndex, 2) / (2 * squaredSigma));
                }
                // MinValue means no Add has happened yet, which skips the decay on the first Add.
                m_statisticsTime = DateTime.MinValue;
            }

            // Public methods
            public void Add(DateTime dateTime, int exposureIndex, bool isRead, bool isOverExposed, double imageExposureQuality, double plateExposureQuality, bool isExposurePossiblyGeneratedByDirectInfluenceRead, bool isLogoRead)
            {
                //Decay old statistics, so that exposure is adapted to a change of scene. The decay of the statistics is 0.5 every 60seconds
                if (m_statisticsTime != DateTime.MinValue)
                {
                    // Seconds since the previous Add.
                    var timeFromLastExposureInMs = (dateTime - m_statisticsTime).TotalSeconds;
                    // A backwards jump is clamped to 0, which gives a factor of 1 and no
                    // correction.
                    if (timeFromLastExposureInMs < 0) // We have recalibrated by Premier/Security Center.
                    {
                        timeFromLastExposureInMs = 0;
                    }

                    // Example: 60 s give a factor of 0.5 and a correction of 0.03125, so 10 trials
                    // become 5.03125. With no new trials, the totals drift back toward the 0.0625
                    // prior.
                    var decayFactor = Math.Pow(0.5, timeFromLastExposureInMs / HalfLifeSeconds);
                    var correctionPullValue = m_pullValue - m_pullValue * decayFactor;
                    // No pull when transitionning to a 0.5 rate, meaning its pull is 0.5 as well.
                    foreach (var statistics in m_statistics)
                    {
                        statistics.MultiplyByFactor(decayFactor, correctionPullValue);
                    }
                }

                // Frames that may come from a read-driven choice are kept out of the counts, so
                // the counts reflect only indices chosen independently of reads. Decay and the
                // timestamp update still apply to these frames.
                if (!isExposurePossiblyGeneratedByDirectInfluenceRead)
                {
                    // The index must already be in range; SetExposure checks it before calling.
                    exposureIndex -= m_minAutoExposureIndex;
                    m_statistics[exposureIndex].Add(isRead, isOverExposed, imageExposureQuality, plateExposureQuality, isLogoRead);
                }
                m_statisticsTime = dateTime;
            }

            public double[] AllSmoothedRates()
            {
                // Recovers the center n from the stored length 2n + 1.
                var centerIndex = (m_smoothFunction.Length - 1) / 2;
                var rates = new double[m_statistics.Length];
                for (var rateIndex = 0; rateIndex < rates.Length; rateIndex++)
                {
                    double sumOfTrials = 0;
                    double sumOfSuccess = 0;
                    for (var pixelIndex = 0; pixelIndex < m_smoothFunction.Length; pixelIndex++)
                    {
                        // Offset from the target index. Weights that fall outside the range are
                        // skipped, and the ratio of the two weighted sums below normalizes the
                        // rest.
                        var autoExposureIndex = rateIndex + pixelIndex - centerIndex;
                        if (autoExposureIndex < 0 || autoExposureIndex >= m_statistics.Length)
                        {
                            continue;
                        }
                        var smoothingCoefficient = m_smoothFunction[pixelIndex];
                        sumOfTrials += m_statistics[autoExposureIndex].SumTrials * smoothingCoefficient;
                        sumOfSuccess += m_statistics[autoExposureIndex].SumReads * smoothingCoefficient;
                    }

                    // The 1.0 fallback applies only if every weighted trial sum is zero. Logo
                    // reads count 6, so the rate can exceed 1.
                    var readSuccessRate = sumOfTrials == 0 ? 1.0 : sumOfSuccess / sumOfTrials;

                    // Over exposure should not hurt when because there are too many overexposed trials
                    //    A same overexposure => successRate should be computed in offline tests
                    //    B more overexposure => successRate should be computed in offline tests. More overexposure should only be better. 
                    //    When premise is wrong: not possible because we have a minimum number of trials.
                    var overExposureRate = m_statistics[rateIndex].OverExposedRate;
                    var trialCount = m_statistics[rateIndex].SumTrials;
                    // Takes the worst overexposure rate among this index and any lower index with
                    // at least as many trials, so an index never looks less overexposed than a
                    // better-sampled lower one.
                    for (var smallerRateIndex = 0; smallerRateIndex < rateIndex; smallerRateIndex++)
                    {
                        var smallerRateStatistics = m_statistics[smallerRateIndex];
                        if (smallerRateStatistics.SumTrials < trialCount)
                        {
                            continue;
                        }
                        var smallerRateOverExposedRate = smallerRateStatistics.OverExposedRate;
                        if (smallerRateOverExposedRate > overExposureRate)
                        {
                            overExposureRate = smallerRateOverExposedRate;
                        }
                    }

                    // Example: a smoothed rate of 0.8, with its own overexposure at 0.1 and a
                    // better-sampled lower index at 0.3, gives 0.8 * (1 - 0.3) = 0.56.
                    var predictionOfReadRateAccordingToOverExposure = PredictReadRateAccordingToOverExposureRate(overExposureRate);

                    rates[rateIndex] = readSuccessRate * predictionOfReadRateAccordingToOverExposure;
                }
                return rates;
            }

            /// <summary>
            /// This index is used when no read rate gives pertinent information (all index has rate 0)
            /// </summary>
            public int LeastUsedExposureIndex()
            {
                // Ties keep the lowest index because the comparison below is strict.
                var indexOfLeastTests = 0;
                var cost = double.MaxValue;
                for (var indexOfRate = 0; indexOfRate < m_statistics.Length; indexOfRate++)
                {
                    // If it is overexposed, there is a cost (1+9*rate) for predicting read (and compensating reads due to overexpose)
                    var costOfReading = m_statistics[indexOfRate].SumTrials;
                    // Example: 2 trials at an overexposure rate of 0.5 cost 2 * 5.5 = 11, so an
                    // index with 5 trials and no overexposure (cost 5) is chosen instead.
                    var rateOfPrediction = 1.0 + 9.0 * m_statistics[indexOfRate].OverExposedRate;
                    costOfReading *= rateOfPrediction;
                    if (costOfReading < cost)
                    {
                        indexOfLeastTests = indexOfRate;
                        cost = costOfReading;
                    }
                }
                return indexOfLeastTests + m_minAutoExposureIndex;
            }

            /// <summary>
            /// Restores every slot to the prior without touching m_statisticsTime, so the next Add
            /// still decays from the last timestamp.
            /// </summary>
            public void Reset()
            {
                foreach (var statistic in m_statistics)
                {
                    statistic.Reset(m_pullValue);
                }
            }

            public void SaveState(XmlWriter xmlWriter)
            {
                xmlWriter.WriteStartElement("ReadSuccessRateCalculator");

                xmlWriter.WriteStartElement("m_statistics");
                foreach (var statistic in m_statistics)
                {
                    statistic.SaveState(xmlWriter);
                }
                xmlWriter.WriteEndElement();

                WriteElementWithValue(xmlWriter, "m_statisticsTime", m_statisticsTime);

                xmlWriter.WriteEndElement();
            }

            private static double PredictReadRateAccordingToOverExposureRate(double overExposureRate)
            {
                // Linear: being overexposed half the time predicts half the read rate.
                return (1.0 - overExposureRate);
            }

            /// <summary>
            /// Nested class to calculate read success rate per exposure
            /// </summary>
            private class Statistics
            {
                /// <summary>
                /// Public because AllSmoothedRates and LeastUsedExposureIndex read it directly; it
                /// includes the prior pull.
                /// </summary>
                public double SumTrials; // The number of trials (calculated with all the decay).
                private double m_sumImageExposureQuality; // the sum of image exposure quality (calculated with all the decay).
                private double m_sumOverExposed; // The number of overexposed reads (calculated with all the decay).
                private double m_sumPlateExposureQuality; // the sum of plate exposure quality (calculated with all the decay).
                /// <summary>
                /// A logo read adds 6 here, an ordinary read adds 1.
                /// </summary>
                private double m_sumReads; // The read success (calculated with all the decay).

                public double ImageExposureQuality
                {
                    get
                    {
                        if (SumTrials == 0.0)
                        {
                            return 0.0;
                        }
                        else
                        {
                            return m_sumImageExposureQuality / SumTrials;
                        }
                    }
                }

                /// <summary>
                /// Unlike reads and trials, the overexposed count gets no pull, so after long gaps
                /// between Add calls this rate drifts toward 0.
                /// </summary>
                public double OverExposedRate
                {
                    get
                    {
                        if (SumTrials == 0.0)
                        {
                            return 0.0;
                        }
                        else
                        {
                            return m_sumOverExposed / SumTrials;
                        }
                    }
                }

                public double PlateExposureQuality
                {
                    get
                    {
                        if (m_sumReads == 0.0)
                        {
                            return 0.0;
                        }
                        else
                        {
                            return m_sumPlateExposureQuality / m_sumReads;
                        }
                    }
                }

                /// <summary>
                /// Defaults to 1.0 with no trials, the same fallback that AllSmoothedRates uses.
                /// </summary>
                public double ReadRate
                {
                    get
                    {
                        if (SumTrials == 0.0)
                        {
                            return 1.0;
                        }
                        else
                        {
                            return m_sumReads / SumTrials;
                        }
                    }
                }

                public double SumReads => m_sumReads;

                /// <summary>
                /// Leaves every sum at 0, unlike the constructor that applies the pull.
                /// </summary>
                public Statistics()
                {
                    // For XML.
                }

                public Statistics(double pullValue)
                {
                    Reset(pullValue);
                }

                /// <summary>
                /// Each call is one trial. Overexposure and image quality count on every trial,
                /// while plate quality counts only on reads.
                /// </summary>
                public void Add(bool isRead, bool isOverExposed, double imageExposureQuality, double plateExposureQuality, bool isLogoRead)
                {
                    if (isRead)
                    {
                        // Logo gives more hype
                        m_sumReads += isLogoRead ? 6 : 1;
                        m_sumPlateExposureQuality += plateExposureQuality;
                    }

                    if (isOverExposed)
                    {
                        m_sumOverExposed += 1;
                    }
                    m_sumImageExposureQuality += imageExposureQuality;
                    SumTrials += 1;
                }

                /// <summary>
                /// Decays every sum by the same factor, then adds the correction to reads and
                /// trials only, which moves their ratio toward 1.0.
                /// </summary>
                public void MultiplyByFactor(double factor, double correctionPullValue)
                {
                    m_sumImageExposureQuality *= factor;
                    m_sumPlateExposureQuality *= factor;
                    m_sumOverExposed *= factor;
                    m_sumReads *= factor;
                    SumTrials *= factor;

                    //To diminish the unadapted features
                    m_sumReads += correctionPullValue;
                    SumTrials += correctionPullValue;
                }

                /// <summary>
                /// Reads equal to trials gives a ReadRate of 1.0, and a zero overexposed count
                /// gives an OverExposedRate of 0.
                /// </summary>
                public void Reset(double pullValue)
                {
                    m_sumReads = pullValue;
                    SumTrials = pullValue;
                    m_sumOverExposed = 0;
                    m_sumImageExposureQuality = 0;
                    m_sumPlateExposureQuality = 0;
                }

                public void SaveState(XmlWriter xmlWriter)
                {
                    xmlWriter.WriteStartElement("Statistics");
                    WriteElementWithValue(xmlWriter, "m_sumImageExposureQuality", m_sumImageExposureQuality);
                    WriteElementWithValue(xmlWriter, "m_sumPlateExposureQuality", m_sumPlateExposureQuality);
                    WriteElementWithValue(xmlWriter, "m_sumOverExposed", m_sumOverExposed);
                    WriteElementWithValue(xmlWriter, "m_sumReads", m_sumReads);
                    WriteElementWithValue(xmlWriter, "SumTrials", SumTrials);
                    xmlWriter.WriteEndElement();
                }
            }
        }

        #endregion

        /// <summary>
        /// A fixed pair of the chosen index and the time it was chosen for; these pairs populate
        /// m_exposureTrials.
        /// </summary>
        public class ExposureTrial
        {
            // Constructors
            public ExposureTrial()
            {
                // For serialization
            }

            public ExposureTrial(DateTime timeStamp, int exposureIndex)
            {
                TimeStamp = timeStamp;
                ExposureIndex = exposureIndex;
            }

            public ExposureTrial(ExposureTrial exposureTrial)
            {
                TimeStamp = exposureTrial.TimeStamp;
                ExposureIndex = exposureTrial.ExposureIndex;
            }

            public readonly int ExposureIndex;
            public readonly DateTime TimeStamp;

            public void SaveState(XmlWriter xmlWriter)
            {
                xmlWriter.WriteStartElement("ExposureTrial");
                WriteElementWithValue(xmlWriter, "TimeStamp", TimeStamp);
                WriteElementWithValue(xmlWriter, "ExposureIndex", ExposureIndex);
                xmlWriter.WriteEndElement();
            }
        }
    }
}
