/*
 * Holds a position as X, Y and Z plus an orientation as pan, tilt and roll, and rebuilds it from
 * XML written by XmlSerializer.
 */
using System.IO;
using System.Xml.Serialization;

namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    [XmlRootAttribute]
    public class PositionAndOrientation
    {
        #region Properties

        public double X { get; set; }

        public double Y { get; set; }

        public double Z { get; set; }

        public double Pan { get; set; }

        public double Tilt { get; set; }

        public double Roll { get; set; }

        #endregion

        #region Serialization

        /// <summary>
        /// Creates PositionAndOrientation from serialized XML.
        /// </summary>
        /// <param name="xml">XML serialized PositionAndOrientation.</param>
        /// <returns>PositionAndOrientation deserialized from given XML.</returns>
        public static PositionAndOrientation Deserialize(string xml)
        {
            // Empty input gets no default here: null makes StringReader throw, and empty or
            // malformed XML makes XmlSerializer throw InvalidOperationException.
            using (StringReader reader = new StringReader(xml))
            {
                var serializer = new XmlSerializer(typeof(PositionAndOrientation));
                return serializer.Deserialize(reader) as PositionAndOrientation;
            }
        }

        #endregion

    }
}
