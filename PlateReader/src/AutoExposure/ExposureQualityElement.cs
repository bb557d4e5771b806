/*
 * XML-serialisable holder of an average plate exposure quality, written as an attribute; the
 * timestamp is excluded from serialisation and the copy constructor copies only the quality.
 */
using System.Xml.Serialization;

namespace Lantedor.LicensePlateManagement.PlateReader.AutoExposure
{
    public class ExposureQualityElement
    {
        [XmlAttribute]
        public float AveragePlateExposureQuality;
        [XmlIgnore]
        public long TimeStamp;

        public ExposureQualityElement()
        {
            TimeStamp = 0;
        }
        public ExposureQualityElement(ExposureQualityElement exposureQualityElement)
        {

            AveragePlateExposureQuality = exposureQualityElement.AveragePlateExposureQuality;
        }
    }
}
