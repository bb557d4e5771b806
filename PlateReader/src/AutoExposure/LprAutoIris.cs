/*
 * Decides when to move the iris by five percent, using each frame's chosen exposure index and its
 * image exposure quality. Indices at or below the low threshold with a quality above the closing
 * limit count down towards closing. Indices at or above the high threshold with a quality below
 * the opening limit count down towards opening. When a countdown reaches zero, a relative move is
 * returned and both countdowns restart, so each call counts as one frame.
 */
using System;
using Lantedor.LicensePlateManagement.PlateReader.Cameras;

namespace Lantedor.LicensePlateManagement.PlateReader.AutoExposure
{
    internal class LprAutoIris : ILprAutoIris
    {
        /// <summary>
        /// Step of each move: the iris is scaled by 0.95 to close and by 1.05 to open.
        /// </summary>
        private const double RelativeFraction = 0.05;

        private readonly AutoExposureSettings m_exposureInfo;
        private readonly int m_exposureIndexLowerThreshold;
        private readonly int m_exposureIndexLowThreshold;
        private readonly int m_exposureIndexHighThreshold;
        private readonly int m_exposureIndexHigherThreshold;

        public LprAutoIris(AutoExposureSettings exposureInfo, int exposureIndexLowerThreshold, int exposureIndexLowThreshold, int exposureIndexHighThreshold, int exposureIndexHigherThreshold)
        {
            m_exposureInfo = exposureInfo;
            m_exposureIndexLowerThreshold = exposureIndexLowerThreshold;
            m_exposureIndexLowThreshold = exposureIndexLowThreshold;
            m_exposureIndexHighThreshold = exposureIndexHighThreshold;
            m_exposureIndexHigherThreshold = exposureIndexHigherThreshold;

            // The thresholds must not decrease from lower to higher, or construction fails.
            if (m_exposureIndexLowerThreshold > m_exposureIndexLowThreshold ||
                m_exposureIndexLowerThreshold > m_exposureIndexHighThreshold ||
                m_exposureIndexLowerThreshold > m_exposureIndexHigherThreshold ||
                m_exposureIndexLowThreshold > m_exposureIndexHighThreshold ||
                m_exposureIndexLowThreshold > m_exposureIndexHigherThreshold ||
                m_exposureIndexHighThreshold > m_exposureIndexHigherThreshold)
            {
                throw new ArgumentException("LprAutoIris: invalid thresholds");
            }

            Reset();
        }

        public int CountdownBeforeClosingIris { get; private set; }

        public int CountdownBeforeOpeningIris { get; private set; }

        public IrisCommand ComputeIrisRelativeFraction(int exposureIndex, float imageExposureQuality)
        {
            IrisCommand irisCommand = new IrisCommand();

            // Equal low and high thresholds leave no middle band, so no move is ever returned and
            // the countdowns stay as they are.
            if (m_exposureIndexLowThreshold == m_exposureIndexHighThreshold)
            {
                return irisCommand;
            }

            // Exposure index too low
            if (exposureIndex <= m_exposureIndexLowThreshold)
            {
                // With FrameCountBeforeChangingIris at 4, four consecutive low-band frames above
                // the closing limit return a close on the fourth; each of them also restarts the
                // opening countdown.
                if (imageExposureQuality > m_exposureInfo.ImageExposureQualityOverWhichWeCloseIris)
                {
                    CountdownBeforeClosingIris -= 1;
                    CountdownBeforeOpeningIris = m_exposureInfo.FrameCountBeforeChangingIris;

                    if (CountdownBeforeClosingIris <= 0)
                    {
                        // A closing just happened, do not add another closing with the last image
                        if (CountdownBeforeOpeningIris > m_exposureInfo.FrameCountBeforeChangingIris/2)
                        {
                            irisCommand = new IrisCommand(IrisCommandType.MoveRelativeFraction, 1-RelativeFraction);
                        }

                        CountdownBeforeClosingIris = CountdownBeforeOpeningIris = m_exposureInfo.FrameCountBeforeChangingIris;
                    }

                    // Else are not at the close limit yet, so steady
                }
                else
                {
                    // A frame at or under the closing limit restarts the closing count only when
                    // its index is above the lower threshold; at or below that threshold the count
                    // is kept.
                    if (exposureIndex > m_exposureIndexLowerThreshold)
                    {
                        CountdownBeforeClosingIris = m_exposureInfo.FrameCountBeforeChangingIris;
                    }
                }
            }
            else if (exposureIndex >= m_exposureIndexHighThreshold)
            {
                // Mirror of the closing case: high-band frames below the opening limit count down
                // towards an opening and restart the closing countdown.
                if (imageExposureQuality < m_exposureInfo.ImageExposureQualityUnderWhichWeOpenIris)
                {
                    CountdownBeforeOpeningIris -= 1;
                    CountdownBeforeClosingIris = m_exposureInfo.FrameCountBeforeChangingIris;

                    if (CountdownBeforeOpeningIris <= 0)
                    {
                        // An opening just happened, do not add another opening with the last image
                        if (CountdownBeforeClosingIris > m_exposureInfo.FrameCountBeforeChangingIris/2)
                        {
                            irisCommand = new IrisCommand(IrisCommandType.MoveRelativeFraction, 1 + RelativeFraction);
                        }

                        CountdownBeforeOpeningIris = CountdownBeforeClosingIris = m_exposureInfo.FrameCountBeforeChangingIris;
                    }
                    // Else are not at the open limit yet, so steady
                }
                else
                {
                    // A frame at or over the opening limit restarts the opening count only when
                    // its index is below the higher threshold; at or above that threshold the
                    // count is kept.
                    if (exposureIndex < m_exposureIndexHigherThreshold)
                    {
                        CountdownBeforeOpeningIris = m_exposureInfo.FrameCountBeforeChangingIris;
                    }
                }
            }
            //else: stable

            return irisCommand;
        }

        /// <summary>
        /// Restarts both countdowns at FrameCountBeforeChangingIris; the constructor calls it
        /// before the first frame.
        /// </summary>
        public void Reset()
        {
            CountdownBeforeClosingIris = m_exposureInfo.FrameCountBeforeChangingIris;
            CountdownBeforeOpeningIris = m_exposureInfo.FrameCountBeforeChangingIris;
        }
    }
}
