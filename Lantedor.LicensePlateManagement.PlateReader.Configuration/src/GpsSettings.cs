/*
 * GPS receiver settings held as public fields, which XmlSerializer writes as elements just like
 * properties. They cover the serial port and baud rate, an on/off flag, an error threshold before
 * restart and an initialization string.
 */
using System.Xml.Serialization;

namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    /// <summary>
    /// GPS settings.
    /// </summary>
    [XmlRoot]
    public class GpsSettings
    {
        /// <summary>
        /// Default settings.
        /// </summary>
        public static GpsSettings Default
        {
            get
            {
                // Returns a new instance per call, so changing it does not alter later defaults.
                return new GpsSettings();
            }
        }

        /// <summary>
        /// The baud rate.
        /// </summary>
        public int BaudRate = 9600;

        /// <summary>
        /// The COM port to use for the GPS.
        /// </summary>
        public int ComPort = 2;

        /// <summary>
        /// Whether the GPS is enabled.
        /// </summary>
        public bool Enabled = true;

        /// <summary>
        /// The number of errors before considering a GPS fix incorrect and restart the GPS.
        /// </summary>
        public int ErrorCountBeforeRestart = 10;

        /// <summary>
        /// Initialization string.
        /// </summary>
        public string InitializationString = "$PMCAG,005,9.6,GSA,001,RMC,001,GGA,001\r\n";
    }
}
