/*
 * Warns once when a flashed exposure longer than 600 µs is requested on hardware whose FPGA PCB
 * version is below 2.1. CheckValidityOfExposurePulse drops short or unflashed pulses. For the
 * first pulse that passes, it opens a HAL client, reads the PCB version from the firmware version
 * list and compares it with 2.1. Any failure in that query is logged as an error and not passed to
 * the caller.
 */
using System;
using System.Linq;
using Lantedor.Sharp.Hal.Factory;
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.LprControl
{
    internal class ExposureTimeVsPcbVersionLogger: IExposureTimeVsPcbVersionLogger
    {
        private readonly ILog m_log;
        /// <summary>
        /// One-shot flag. Pulses that return early at the length or flash test do not set it, so
        /// they leave the single check for a later long flashed pulse.
        /// </summary>
        private bool m_checked;
        private readonly TimeSpan m_illuminatorPulseDurationMaxForOldMosfets = TimeSpanUtilities.FromMicroseconds(600);

        public ExposureTimeVsPcbVersionLogger(ILog log)
        {
            m_log = log;
        }

        public void CheckValidityOfExposurePulse(TimeSpan exposureTime, double flashFraction)
        {
            if (m_checked) // check done only once.
                return;

            if (exposureTime <= m_illuminatorPulseDurationMaxForOldMosfets ||
                flashFraction <= 0.0)
                return;

            // Set before the HAL query, so a query that throws is logged once and is not retried
            // on later pulses.
            m_checked = true;

            try
            {
                m_log.LogDebug("EvoInterface", "Checking the PCB version for compatibility with longer pulses.", null);

                bool hardwareSupportsNewMosfets = HasNewMosfets();

                if (!hardwareSupportsNewMosfets)
                    m_log.LogWarning("EvoInterface", string.Format("Dangerous: pulse of duration {0:F3}ms, but FPGA PCB version does not completely support it.", exposureTime.TotalMilliseconds), null);
            }
            catch (Exception e)
            {
                m_log.LogError("EvoInterface", "Error when verifying the validity of the pulse.", e);
            }
        }

        private static bool HasNewMosfets()
        {
            // The client is connected only for this one query and disposed right after it.
            using (var halClient = HalClientFactory.CreateAndConnect())
                return HasNewMosfets(halClient);
        }

        private static bool HasNewMosfets(Lantedor.Sharp.Hal.IHalClient halClient)
        {
            // Ask the HAL
            var firmwareVersions = halClient.GetFirmwareVersions(1);
            // Looks for an entry shaped like "FpgaMon_Fpga_PcbVersion|2.1". If no entry starts
            // with that prefix, the method throws, and the caller logs the error.
            var pcbVersionText = firmwareVersions.FirstOrDefault(fv => fv.StartsWith("FpgaMon_Fpga_PcbVersion|"));
            if (pcbVersionText == null)
                throw new Exception("Cannot get FpgaMon_Fpga_PcbVersion");

            var strings = pcbVersionText.Split('|');
            // A value that holds a second '|' gives more than two parts and is rejected.
            if (strings.Length != 2)
                throw new Exception("Error when parsing " + pcbVersionText);

            var versionString = strings[1];
            Version version;
            // Version.TryParse needs at least a major and a minor part, so "2" fails and throws
            // here.
            if (!Version.TryParse(versionString, out version))
                throw new Exception("Error when parsing " + pcbVersionText);

            Version versionThatSupportsNewMosfets = new Version(2, 1);
            // "2.0" gives false, which leads to the warning. "2.1.3" gives true, because a set
            // build part ranks above the unset build of 2.1.
            return version.CompareTo(versionThatSupportsNewMosfets) >= 0;
        }
    }
}
