/*
 * Common base for the auto-exposure strategies: it holds the camera, the settings, an optional
 * LprAutoIris and a low-overhead log read by a log viewer. A derived class picks an exposure index
 * for each frame, asks AdjustIris for an iris command, sends both to the camera, fills
 * ExposureCustomField and logs a row through LogForLogViewer. SetRequestedExposureIndexByLpr
 * follows the same path with an index chosen by the reader and no iris move. AdjustIris returns
 * only the default command until a derived constructor has called CreateAutoIris.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using Lantedor.CameraExposureUtilities;

namespace Lantedor.LicensePlateManagement.PlateReader.AutoExposure
{
    internal abstract class AutoExposure : IDisposable
    {
        /// <summary>
        /// Round-trip format, so timestamps in log rows and XML state keep full precision and their
        /// offset or kind.
        /// </summary>
        protected const string DateTimeFormat = "o";

        private const string ItemTag = "Item";

        /// <summary>
        /// Size of the exposure table at construction, or zero when none was given; it bounds the
        /// indices accepted by SetRequestedExposureIndexByLpr.
        /// </summary>
        private readonly int m_exposureCountForLpr;

        public const string SourceName = "Plate Reader";
        public const string VerboseLogSourceName = "Auto Exposure (Verbose)";

        private readonly Logger.ILogClient m_logClient;

        protected readonly ILowOverheadFileLogger m_loggerForLogViewer;
        /// <summary>
        /// Rows logged between two repetitions of the header: half the logger's maximum entry
        /// count, capped at 5000. A maximum of 3000 gives 1500, and one of 20000 gives 5000.
        /// </summary>
        private readonly int m_loggerForLogViewerCountBeforeHeader;
        private int m_loggerForLogViewerCountdownBeforeHeader;
        /// <summary>
        /// Cleared whenever the log is found inactive, so the header is written again once it turns
        /// active.
        /// </summary>
        private bool m_loggerForLogViewerWasActive;

        private readonly string m_exposureAndGainDebugTable;
        private readonly string m_lprHeader;

        protected readonly IAutoExposureControllableCamera m_camera;
        protected readonly Cameras.AutoExposureSettings m_exposureInfo;

        /// <summary>
        /// Set by CreateAutoIris: true only with a built controller, auto-iris enabled and a gap of
        /// at least two between the low and high thresholds.
        /// </summary>
        protected bool m_useAutoIris;
        protected ILprAutoIris m_autoIris;

        protected bool Disposed { get; private set; }

        public int ExposureCountForLpr => GetExposureCountForLpr();

        public string ExposureCustomField { get; protected set; }

        protected AutoExposure(IAutoExposureControllableCamera camera, Cameras.AutoExposureSettings autoExposureSettings, IList<ExposureAndGain> exposureAndGains, Logger.ILogClient logClient, ILowOverheadFileLogger lowOverheadLogger, string logPrefix, string logExtraInformationHeader = null)
        {
            m_camera = camera;
            m_exposureInfo = autoExposureSettings;
            m_logClient = logClient;
            m_loggerForLogViewer = lowOverheadLogger;
            // MaxEntryCount is read only here, so it must already be set on the logger.
            m_loggerForLogViewerCountBeforeHeader = Math.Min(m_loggerForLogViewer.MaxEntryCount / 2, 5000);

            string derivedClassName = GetType().FullName;
            m_loggerForLogViewer.LogPerformance("Start auto exposure " + derivedClassName);

            m_loggerForLogViewer.LogPerformance("Version 3");

            m_exposureAndGainDebugTable = GenerateExposureAndGainDebugTable(exposureAndGains);

            m_exposureCountForLpr = exposureAndGains != null ? exposureAndGains.Count : 0;

            // The part before the first bar names the first format's columns in LogForLogViewer,
            // the part after it the second's, and the extra header names the trailing column.
            m_lprHeader = "TimeStamp ExposureIndex IrisPosition LprRead ImageAverageGray AverageBackground AverageForeground IsOverExposed ImageExposureQuality PlateExposureQuality LogoExposureQuality Make RequestedExposureIndexByLpr | NewExposureIndex IrisRelativePosition CountdownBeforeClosingIris CountdownBeforeOpeningIris unused | " + logExtraInformationHeader;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (Disposed)
            {
                return;
            }

            m_loggerForLogViewer.Dispose();

            Disposed = true;
        }

        /// <summary>
        /// Returns the default command when auto-iris is off, when no controller exists (logged as
        /// an error on each call) or when the exposure index is negative. Otherwise the controller
        /// advances its countdowns, so each call counts as one frame.
        /// </summary>
        public IrisCommand AdjustIris(AutoExposureInfo exposureInfo)
        {
            IrisCommand irisCommand = new IrisCommand();

            if (!m_useAutoIris)
            {
                return irisCommand;
            }

            // No auto-iris handler
            if (m_autoIris == null)
            {
                var exception = new Exception("AdjustIris");
                m_logClient.LogError(SourceName, "Auto-iris has not been created", exception);
                return irisCommand;
            }

            if (exposureInfo.ExposureIndex >= 0)
            {
                return m_autoIris.ComputeIrisRelativeFraction(exposureInfo.ExposureIndex, exposureInfo.ImageExposureQuality);
            }

            return irisCommand;
        }

        public virtual IAutoExposureState GetState()
        {
            return null;
        }

        /// <summary>
        /// An index outside 0 to ExposureCountForLpr - 1 is logged and ignored, and the camera is
        /// left unchanged. Otherwise the camera gets the index with a default iris command, the
        /// auto-iris countdowns do not advance, and the row shows the index as chosen and as
        /// requested.
        /// </summary>
        public virtual void SetRequestedExposureIndexByLpr(AutoExposureInfo exposureInfo, int requestedExposureIndexByLpr)
        {
            if (requestedExposureIndexByLpr < 0 || requestedExposureIndexByLpr >= ExposureCountForLpr)
            {
                m_logClient.LogError(SourceName, string.Format("Should only be called with a valid requestedExposureIndexByLpr ({0} is invalid).", requestedExposureIndexByLpr), null);
                return;
            }

            IrisCommand irisCommand = new IrisCommand();
            m_camera.SetExposureByAutoExposure(requestedExposureIndexByLpr, irisCommand);

            ExposureCustomField = GenerateInformationForCustomField(exposureInfo);

            LogForLogViewer(exposureInfo, requestedExposureIndexByLpr, irisCommand, null, requestedExposureIndexByLpr);
        }

        /// <summary>
        /// The writer is disposed before the builder is read, which flushes its buffered output;
        /// the text holds whatever SaveState wrote.
        /// </summary>
        private string GetStateAsXmlString()
        {
            var sb = new StringBuilder();
            using (var xmlWriter = XmlWriter.Create(sb))
            {
                SaveState(xmlWriter);
            }

            return sb.ToString();
        }

        protected abstract void SaveState(XmlWriter xmlWriter);

        /// <summary>
        /// Numbers and booleans use the invariant culture so the text does not depend on the
        /// machine's locale; a bool comes out as True or False.
        /// </summary>
        public static void WriteElementWithValue(XmlWriter xmlWriter, string name, bool value)
        {
            xmlWriter.WriteElementString(name, value.ToString(CultureInfo.InvariantCulture));
        }

        public static void WriteElementWithValue(XmlWriter xmlWriter, string name, DateTime value)
        {
            xmlWriter.WriteElementString(name, value.ToString(DateTimeFormat));
        }

        public static void WriteElementWithValue(XmlWriter xmlWriter, string name, double value)
        {
            xmlWriter.WriteElementString(name, value.ToString(CultureInfo.InvariantCulture));
        }

        public static void WriteElementWithValue(XmlWriter xmlWriter, string name, Enum value)
        {
            xmlWriter.WriteElementString(name, value.ToString());
        }

        public static void WriteElementWithValue(XmlWriter xmlWriter, string name, int value)
        {
            xmlWriter.WriteElementString(name, value.ToString(CultureInfo.InvariantCulture));
        }

        public static void WriteElementWithValue(XmlWriter xmlWriter, string name, string value)
        {
            xmlWriter.WriteElementString(name, value);
        }

        /// <summary>
        /// Writes a wrapper element named name holding one Item element per value; an empty array
        /// gives an empty wrapper.
        /// </summary>
        public static void WriteElementWithValueTypeArray(XmlWriter xmlWriter, string name, bool[] values)
        {
            xmlWriter.WriteStartElement(name);
            {
                foreach (bool value in values)
                {
                    WriteElementWithValue(xmlWriter, ItemTag, value);
                }
            }
            xmlWriter.WriteEndElement();
        }

        public static void WriteElementWithValueTypeArray(XmlWriter xmlWriter, string name, float[] values)
        {
            xmlWriter.WriteStartElement(name);
            {
                foreach (float value in values)
                {
                    WriteElementWithValue(xmlWriter, ItemTag, value);
                }
            }
            xmlWriter.WriteEndElement();
        }

        public static void WriteElementWithValueTypeArray(XmlWriter xmlWriter, string name, IEnumerable<int> values)
        {
            xmlWriter.WriteStartElement(name);
            {
                foreach (int value in values)
                {
                    WriteElementWithValue(xmlWriter, ItemTag, value);
                }
            }
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Splits the index range into eighths with integer division. 20 exposures give thresholds
        /// 2, 5, 15 and 17, so indices 5 and below count as low and 15 and above as high.
        /// </summary>
        protected void CreateAutoIris(int numExposures)
        {
            // Good boundaries
            int exposureIndexLowerThreshold = numExposures / 8;
            int exposureIndexLowThreshold = (numExposures * 2) / 8;
            int exposureIndexHighThreshold = (numExposures * 6) / 8;
            int exposureIndexHigherThreshold = (numExposures * 7) / 8;

            CreateAutoIris(exposureIndexLowerThreshold, exposureIndexLowThreshold, exposureIndexHighThreshold, exposureIndexHigherThreshold);
        }

        /// <summary>
        /// If the constructor throws, the error is logged and m_autoIris keeps its previous value.
        /// Auto-iris then needs at least one index strictly between the low and high thresholds;
        /// thresholds 4 and 5 disable it.
        /// </summary>
        protected void CreateAutoIris(int exposureIndexLowerThreshold, int exposureIndexLowThreshold, int exposureIndexHighThreshold, int exposureIndexHigherThreshold)
        {
            var autoExposureInfo = m_exposureInfo;

            try
            {
                m_autoIris = new LprAutoIris(autoExposureInfo, exposureIndexLowerThreshold, exposureIndexLowThreshold, exposureIndexHighThreshold, exposureIndexHigherThreshold);
            }
            catch (Exception exception)
            {
                m_logClient.LogError(SourceName, "Error creating auto-iris", exception);
            }

            m_useAutoIris = m_autoIris != null && autoExposureInfo.UseAutoIris && exposureIndexHighThreshold > exposureIndexLowThreshold + 1;
        }

        /// <summary>
        /// Each entry gives its index, its exposure time in milliseconds and its gain in decibels
        /// in the current culture, e.g. (0, 1.500 ms, 6.0 dB), (1, 3.000 ms, 6.0 dB).
        /// </summary>
        protected static string GenerateExposureAndGainDebugTable(IEnumerable<ExposureAndGain> exposureAndGains)
        {
            if (exposureAndGains == null)
            {
                return null;
            }

            return string.Join(", ", exposureAndGains.Select((exposureAndGain, index) => string.Format("({0}, {1:F3} ms, {2:F1} dB)", index, exposureAndGain.ExposureTime.TotalMilliseconds, exposureAndGain.Gain.Decibels)));
        }

        /// <summary>
        /// Average gray is always written, and plate background and foreground averages are added
        /// after a read. Each value is padded to five characters with one decimal, so 87.34 gives
        /// Ig= 87.3.
        /// </summary>
        protected virtual string GenerateInformationForCustomField(AutoExposureInfo exposureInfo)
        {
            string s;
            {
                s = string.Format(CultureInfo.InvariantCulture, "Ig={0,5:F1}", exposureInfo.ImageAverageGray);

                if (exposureInfo.HasRead)
                {
                    s += string.Format(CultureInfo.InvariantCulture, ", Ip={0,5:F1}, If={1,5:F1}", exposureInfo.AverageBackground, exposureInfo.AverageForeground);
                }
            }

            return s;
        }

        protected virtual int GetExposureCountForLpr()
        {
            return m_exposureCountForLpr;
        }

        /// <summary>
        /// Refreshes the log's active state first and writes nothing while it is inactive. On the
        /// first row after activation, or when the countdown is zero, it writes the table, the
        /// header and the XML state and resets the countdown. With an interval of N, N + 1 rows
        /// separate two headers.
        /// </summary>
        protected void LogForLogViewer(AutoExposureInfo exposureInfo, int bestExposureIndex, IrisCommand irisCommand, string internalInformation = null, int requestedExposureIndexByLpr = -1)
        {
            m_loggerForLogViewer.CheckIfLogIsActive();

            if (!m_loggerForLogViewer.IsSourceActive)
            {
                m_loggerForLogViewerWasActive = false;
                return;
            }

            if (m_loggerForLogViewerCountdownBeforeHeader == 0 || !m_loggerForLogViewerWasActive)
            {
                if (m_exposureAndGainDebugTable != null)
                {
                    m_loggerForLogViewer.LogPerformance("Exposure and gain table: " + m_exposureAndGainDebugTable);
                }

                m_loggerForLogViewer.LogPerformance(m_lprHeader);

                LogForLogViewerSaveState();

                m_loggerForLogViewerCountdownBeforeHeader = m_loggerForLogViewerCountBeforeHeader;
            }
            else
            {
                m_loggerForLogViewerCountdownBeforeHeader--;
            }

            m_loggerForLogViewerWasActive = true;

            // Frame columns: the read text, or a dot without a read. The make column tells whether
            // plate and logo were both read, and the requested index stays -1 unless the reader
            // chose it.
            string line = string.Format("{0}  {1,4}  {2,6:0.00} {3,-10} {4,8:0.00} {5,8:0.00} {6,8:0.00}  {7,-5}  {8,8:0.00}  {9,8:0.00} {10,8:0.00} {11, 15} {12,4} | ",
                exposureInfo.TimeStamp.ToString(DateTimeFormat), exposureInfo.ExposureIndex, exposureInfo.IrisPosition, exposureInfo.HasRead ? exposureInfo.LprRead : ".",
                exposureInfo.ImageAverageGray, exposureInfo.AverageBackground, exposureInfo.AverageForeground, 
                exposureInfo.IsOverExposed, exposureInfo.ImageExposureQuality, exposureInfo.PlateExposureQuality, exposureInfo.LogoExposureQuality, exposureInfo.HasRead && exposureInfo.HasLogoRead,
                requestedExposureIndexByLpr);

            // Decision columns appear only for a non-negative chosen index; the iris countdowns
            // show -1 when auto-iris is not in use.
            line += bestExposureIndex >= 0
                ? string.Format("{0,2} {1,6:0.00} {2} {3} {4,6:0.00} | {5}",
                    bestExposureIndex, irisCommand.Value,
                    m_useAutoIris && m_autoIris != null ? m_autoIris.CountdownBeforeClosingIris : -1, m_useAutoIris && m_autoIris != null ? m_autoIris.CountdownBeforeOpeningIris : -1, 1.0,
                    internalInformation ?? ""
                    )
                : "";

            m_loggerForLogViewer.LogPerformance(line);
        }

        /// <summary>
        /// Logs a frame with no chosen exposure: index -1 drops the decision columns.
        /// </summary>
        protected void LogForLogViewerAborted(AutoExposureInfo license)
        {
            LogForLogViewer(license, -1, new IrisCommand());
        }

        protected void LogForLogViewerSaveState()
        {
            m_loggerForLogViewer.LogPerformance(GetStateAsXmlString());
        }
    }
}
