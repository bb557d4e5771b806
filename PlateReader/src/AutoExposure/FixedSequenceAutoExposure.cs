/*
 * Cycles through a fixed list of exposure indices derived from fractions in the settings. Each
 * SetExposure call moves to the next entry, wrapping at the end, asks the base class for an iris
 * command, applies both to the camera and logs the frame. The auto-iris bands are placed at the
 * sequence's lowest and highest index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Lantedor.CameraExposureUtilities;
using Lantedor.LicensePlateManagement.PlateReader.Cameras;

namespace Lantedor.LicensePlateManagement.PlateReader.AutoExposure
{
    internal class FixedSequenceAutoExposure : AutoExposure, IAutoExposure
    {
        private readonly int[] m_sequence;
        private int m_sequenceIndex;

        public FixedSequenceAutoExposure(IAutoExposureControllableCamera camera, AutoExposureSettings autoExposureSettings, IList<ExposureAndGain> exposureAndGains, Logger.ILogClient logClient, LowOverheadFileLogger loggerForLogViewer, string logPrefix)
            : base(camera, autoExposureSettings, exposureAndGains, logClient, loggerForLogViewer, logPrefix)
        {
            if (camera == null)
            {
                throw new ArgumentNullException("camera", "Starting auto exposure without a camera to control.");
            }

            var numExposures = exposureAndGains.Count;
            // Each fraction is scaled to 0 to count - 1, rounded to even on halves and clamped.
            // With 11 exposures, 0.25, 0.5 and 1.2 give 2, 5 and 10.
            m_sequence = autoExposureSettings.FixedSequenceExposures?.Select(x => Math.Min(numExposures - 1, Math.Max(0, (int) Math.Round(x * (numExposures - 1))))).ToArray();

            if (m_sequence == null || m_sequence.Length == 0)
            {
                throw new Exception("Cannot used FixedSequenceAutoExposure without a fixed sequence set.");
            }

            var min = m_sequence.Min();
            var max = m_sequence.Max();

            // The low band is every index at or below the minimum and the high band every index at
            // or above the maximum. A sequence with one distinct index, or with two adjacent ones,
            // leaves auto-iris disabled.
            CreateAutoIris(min - 1, min, max, max + 1);
        }

        /// <summary>
        ///     Next exposure
        /// </summary>
        /// <param name="exposureInfo"> Sorted by exposure index </param>
        public void SetExposure(AutoExposureInfo exposureInfo)
        {
            // Raw sequence
            m_sequenceIndex++;
            // The position is advanced before use and starts at zero, so a three-entry sequence is
            // used in the order 1, 2, 0, 1.
            if (m_sequenceIndex >= m_sequence.Length)
            {
                m_sequenceIndex = 0;
            }

            var exposureIndex = GetExposureIndex();

            // Auto-iris
            IrisCommand irisCommand = AdjustIris(exposureInfo);
            m_camera.SetExposureByAutoExposure(exposureIndex, irisCommand);

            ExposureCustomField = GenerateInformationForCustomField(exposureInfo);

            LogForLogViewer(exposureInfo, exposureIndex, irisCommand);
        }

        protected override void SaveState(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("FixedSequenceAutoExposure");
            {
                WriteElementWithValue(xmlWriter, "m_sequenceIndex", m_sequenceIndex);
            }
            xmlWriter.WriteEndElement();
        }

        private int GetExposureIndex()
        {
            return m_sequence[m_sequenceIndex];
        }
    }
}
