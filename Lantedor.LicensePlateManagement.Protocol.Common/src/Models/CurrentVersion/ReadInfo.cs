using System;
using Newtonsoft.Json;
using Lantedor.LicensePlateManagement.Protocol.Common.Helpers;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion
{
    /// <summary>
    /// Data structure representing information associated with a single license plate read
    /// </summary>
    public class ReadInfo
    {
        /// <summary>
        /// JSON Lbs analytics data.
        /// </summary>
        public string AnalyticsInformation { get; set; }

        /// <summary>
        /// The contextual image in Base64 string.
        /// </summary>
        public byte[] ContextImage { get; set; }

        /// <summary>
        /// The device name of the LPR camera.
        /// </summary>
        public string DeviceName { get; set; }

        /// <summary>
        /// Flag indicating if the image has a valid watermark.
        /// </summary>
        public bool? HasValidWatermark { get; set; }

        /// <summary>
        /// Latitude.
        /// </summary>
        public double Latitude { get; set; }

        /// <summary>
        /// Longitude.
        /// </summary>
        public double Longitude { get; set; }

        /// <summary>
        /// The LPR image in Base64 string.
        /// </summary>
        public byte[] LprImage { get; set; }

        /// <summary>
        /// Field for unit related information.
        /// Currently, used to send unit serial number.
        /// Will be used to send other unit related information in the future.
        /// </summary>
        public string NewProperty { get; set; }

        /// <summary>
        /// The read plate number.
        /// </summary>
        public string PlateNumber { get; set; }

        /// <summary>
        /// Unique guid assigned to the read.
        /// </summary>
        public Guid ReadId { get; set; }

        /// <summary>
        /// Unit or UC's serial number.
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// The read state.
        /// </summary>
        public string State { get; set; }

        /// <summary>
        /// The timestamp of the read.
        /// </summary>
        public DateTime TimeStampUtc { get; set; }

        /// <summary>
        /// The timestamp of when the read was sent to the server.
        /// </summary>
        public DateTime ReadSentTimeStampUtc { get; set; }

        /// <summary>
        /// Validate the GPS info.
        /// </summary>
        public void Validate()
        {
            var coordinatesValidator = new CoordinatesValidator();
            coordinatesValidator.Validate(Longitude, Latitude);
        }
    }
}
