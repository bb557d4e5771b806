/*
 * Holds the illuminator flash duration as a public field, which XmlSerializer stores like a
 * property; Default returns a fresh instance each time.
 */
using System.Xml.Serialization;

namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    /// <summary>
    /// Illuminator settings.
    /// </summary>
    [XmlRoot]
    public class IlluminatorSettings
    {
        /// <summary>
        /// Gets the default settings.
        /// </summary>
        /// <value>The default.</value>
        public static IlluminatorSettings Default
        {
            get
            {
                // A fresh instance, so callers can change FlashDuration without altering the
                // default of 0.0008 s, which is 800 microseconds.
                return new IlluminatorSettings();
            }
        }

        /// <summary>
        /// The flash duration (in seconds).
        /// </summary>
        /// <remarks>It is good to always be above 200 microseconds.</remarks>
        public float FlashDuration = 0.0008f;
    }
}
