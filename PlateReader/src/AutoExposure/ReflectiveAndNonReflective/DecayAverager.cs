using System;
using System.Globalization;
using System.Xml;

namespace Lantedor.LicensePlateManagement.PlateReader.AutoExposure.ReflectiveAndNonReflective
{
    /// <summary>
    /// Computes running average.
    /// </summary>
    internal class DecayAverager
    {
        /// <summary>
        /// Returns the equivalent number of samples used to compute the running average.
        /// </summary>
        public Double EquivalentNumberOfSamples
        {
            get { return m_equivalentNumberOfSamples; }
            set
            {
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException();
                }

                m_equivalentNumberOfSamples = value;
            }
        }

        /// <summary>
        /// Returns the running average.
        /// </summary>
        public Double Average
        {
            get; private set;
        }

        /// <summary>
        /// Sets the average to default value if never assigned.
        /// </summary>
        public Double AverageDefaultValue
        {
            set
            {
                if (m_count <= 0)
                {
                    Average = value;
                }
            }
        }

        /// <summary>
        /// Adds a new sample to the average.
        /// </summary>
        /// <param name="value">The value to add.</param>
        public void Add(Double value)
        {
            m_count = Math.Min(m_equivalentNumberOfSamples, m_count + 1);
            Average = (value + (m_count - 1) * Average) / m_count;
        }

        public void SaveState(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(nameof(DecayAverager));

            xmlWriter.WriteElementString(nameof(Average), Average.ToString("R", CultureInfo.InvariantCulture));
            xmlWriter.WriteElementString(nameof(m_count), m_count.ToString("R", CultureInfo.InvariantCulture));

            xmlWriter.WriteEndElement();
        }

        #region Private Members

        private Double m_count;
        private Double m_equivalentNumberOfSamples = 1;


        #endregion
    }
}
