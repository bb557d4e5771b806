using Lantedor.LicensePlateManagement.PlateReader.Cameras;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Xml;

namespace Lantedor.LicensePlateManagement.PlateReader.AutoExposure.ReflectiveAndNonReflective
{
    /// <summary>
    /// This autoexposure emulates the analog HDR2 autoexposure.
    /// </summary>
    internal class ProportionalAutoExposureForNonReflective
    {
        /// <summary>
        /// Metadata of a frame.
        /// </summary>
        internal interface IMetaData
        {
            Double CorrectedMeanLuma { get; }
        }

        /// <summary>
        /// Creates exposure records.
        /// </summary>
        /// <param name="autoExposureSettings">Used to initialize TargetMeanLuma</param>
        /// <param name="numExposures">Number of exposure indices.</param>
        /// <param name="initialExposureIndex">The exposure index to use initially.</param>
        public ProportionalAutoExposureForNonReflective(AutoExposureSettings autoExposureSettings, Int32 numExposures, Int32 initialExposureIndex)
        {
            if (numExposures <= 0)
            {
                throw new ArgumentOutOfRangeException("numExposures", numExposures, "Invalid number of exposures.");
            }

            if (initialExposureIndex < 0 || initialExposureIndex >= numExposures)
            {
                throw new ArgumentOutOfRangeException("initialExposureIndex", initialExposureIndex, "initialExposureIndex should be in the range of numExposures.");
            }

            m_parameters = autoExposureSettings;

            m_numExposures = numExposures;
            TargetMeanLuma = autoExposureSettings.TargetMeanLuma;
            CurrentExposureIndex = initialExposureIndex;
            m_initialCountDown = FrameCountForInitialFastResponse;
        }


        /// <summary>
        /// The target mean luma value expressed in 12-bit luma.
        /// </summary>
        public Double TargetMeanLuma { get; set; }

        /// <summary>
        /// The current exposure index.
        /// </summary>
        public Int32 CurrentExposureIndex { get; private set; }

        /// <summary>
        /// Computes the next exposure to use.
        /// </summary>
        /// <param name="exposureInfo">The exposure information for the image received.</param>
        /// <param name="exposureIndex">The exposure index used for the image received.</param>
        /// <returns>The next exposure index to use.</returns>
        public Int32 GetNextExposure(AutoExposureInfo exposureInfo, Int32 exposureIndex)
        {
            if (exposureIndex != CurrentExposureIndex)
            {
                // Ignore calls coming from calibration.
                return CurrentExposureIndex;
            }

            var metaData = new MetaData(exposureInfo.ImageAverageGray * Factor8BitTo12Bit);
            var exposureRequestedRelativeChangeStepByStep = ComputeExposureRequestedRelativeChange(metaData);
            CurrentExposureIndex = GetNewExposureIndex(exposureIndex, exposureRequestedRelativeChangeStepByStep);

            return CurrentExposureIndex;
        }

        public void SaveState(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(nameof(ProportionalAutoExposureForNonReflective));

            xmlWriter.WriteElementString(nameof(CurrentExposureIndex), CurrentExposureIndex.ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteElementString(nameof(m_exposureStepAccumulator), m_exposureStepAccumulator.ToString("R", CultureInfo.InvariantCulture));
            xmlWriter.WriteElementString(nameof(m_initialCountDown), m_initialCountDown.ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteElementString(nameof(TargetMeanLuma), TargetMeanLuma.ToString("R", CultureInfo.InvariantCulture));

            xmlWriter.WriteEndElement();
        }

        #region Private Members

        private const Double Factor8BitTo12Bit = 16;

        private double m_exposureStepAccumulator;

        private int m_initialCountDown;
        private const int FrameCountForInitialFastResponse = 10;

        /// <summary>
        /// The exposure index count.
        /// </summary>
        private readonly Int32 m_numExposures;

        /// <summary>
        /// The parameters to use.
        /// </summary>
        private readonly AutoExposureSettings m_parameters;

        /// <summary>
        /// Computes the change in exposure to apply in terms of exposure time and analog gain.
        /// </summary>
        /// <param name="metadata">Metadata for the frame.</param>
        /// <returns>The change in exposure needed to get to the target luma.</returns>
        private Double ComputeExposureRequestedRelativeChange(IMetaData metadata)
        {
            var relativeChangeForFullCorrection = GetRelativeChangeForFullCorrection(metadata);
            var filteredExposureChangeForFullCorrection = GetFilteredExposureChange(relativeChangeForFullCorrection);
            var limitedExposureChange = GetLimitedExposureChange(filteredExposureChangeForFullCorrection);

            return limitedExposureChange;
        }

        /// <summary>
        /// Gets new exposure index from exposure time and analog gain relative change.
        /// </summary>
        /// <param name="currentExposureIndex">The current exposure index.</param>
        /// <param name="exposureTimeAndGainRelativeChange">Relative change in exposure to apply.</param>
        /// <returns>The new exposure index</returns>
        private Int32 GetNewExposureIndex(Int32 currentExposureIndex, Double exposureTimeAndGainRelativeChange)
        {
            var deltaIndex = (Int32)Math.Truncate(Math.Log(exposureTimeAndGainRelativeChange, m_parameters.ExposureStepFactor));

            var newExposureIndex = currentExposureIndex + deltaIndex;

            // Clamp
            if (newExposureIndex < 0)
            {
                newExposureIndex = 0;
            }
            else if (newExposureIndex >= m_numExposures)
            {
                newExposureIndex = m_numExposures - 1;
            }

            return newExposureIndex;
        }

        private double GetFilteredExposureChange(double relativeChangeForFullCorrection)
        {
            var exposureStepForFullCorrection = Math.Log(relativeChangeForFullCorrection);

            if (relativeChangeForFullCorrection > m_parameters.RelativeChangeThatCausesImmediateLargeIncrease ||
                relativeChangeForFullCorrection < m_parameters.RelativeChangeThatCausesImmediateLargeDecrease ||
                m_initialCountDown > 0)
            {
                m_exposureStepAccumulator = exposureStepForFullCorrection;

                if (m_initialCountDown > 0)
                {
                    m_initialCountDown--;
                }
            }
            else
            {
                var exposureStepSignForFullCorrection = Math.Sign(exposureStepForFullCorrection);
                if (exposureStepSignForFullCorrection != Math.Sign(m_exposureStepAccumulator))
                {
                    m_exposureStepAccumulator = 0;
                }

                m_exposureStepAccumulator += m_parameters.KFactorIntegral * exposureStepForFullCorrection;

                if (exposureStepSignForFullCorrection * m_exposureStepAccumulator >
                    exposureStepSignForFullCorrection * exposureStepForFullCorrection)
                {
                    m_exposureStepAccumulator = exposureStepForFullCorrection;
                }
            }

            Debug.Assert(Math.Sign(exposureStepForFullCorrection) == Math.Sign(m_exposureStepAccumulator));

            return Math.Exp(m_exposureStepAccumulator);
        }

        private double GetLimitedExposureChange(double filteredExposureChangeForFullCorrection)
        {
            Debug.Assert(filteredExposureChangeForFullCorrection > 0);

            double limitedExposureChange;
            if (filteredExposureChangeForFullCorrection >= 1)
            {
                limitedExposureChange = Math.Min(m_parameters.ExposureStepFactorLimit, filteredExposureChangeForFullCorrection);
                if (limitedExposureChange < m_parameters.ExposureStepFactor) // limitedExposureChange >=1 already
                {
                    limitedExposureChange = 1.0;
                }
            }
            else
            {
                var minimumExposureStepFactor = 1 / m_parameters.ExposureStepFactorLimit;
                limitedExposureChange = Math.Max(minimumExposureStepFactor, filteredExposureChangeForFullCorrection);
                if (limitedExposureChange > 1/ m_parameters.ExposureStepFactor)
                {
                    limitedExposureChange = 1.0;
                }
            }

            return limitedExposureChange;
        }

        /// <summary>
        /// Gets the relative change to apply in the exposure time and analog gain combination for a full correction to black offset.
        /// </summary>
        /// <param name="metadata">The metadata</param>
        /// <returns>The relative change to apply exposure time and analog gain.</returns>
        private Double GetRelativeChangeForFullCorrection(IMetaData metadata)
        {
            const Double minRelativeChangeForFullCorrection = 0.02;
            const Double maxRelativeChangeForFullCorrection = 50;
            var blackOffset = m_parameters.BlackOffset;

            double relativeChangeForFullCorrection;
            if (metadata.CorrectedMeanLuma <= blackOffset)
            {
                relativeChangeForFullCorrection = Double.MaxValue;
            }
            else
            {
                relativeChangeForFullCorrection = (TargetMeanLuma - blackOffset) / (metadata.CorrectedMeanLuma -
                                                                                    blackOffset);
            }

            if (relativeChangeForFullCorrection > maxRelativeChangeForFullCorrection)
            {
                relativeChangeForFullCorrection = maxRelativeChangeForFullCorrection;
            }
            else if (relativeChangeForFullCorrection < minRelativeChangeForFullCorrection)
            {
                relativeChangeForFullCorrection = minRelativeChangeForFullCorrection;
            }

            return relativeChangeForFullCorrection;
        }

        internal class MetaData : IMetaData
        {
            public MetaData(double correctedMeanLuma)
            {
                CorrectedMeanLuma = correctedMeanLuma;
            }

            public double CorrectedMeanLuma { get; }
        }

        #endregion
    }
}
