using System;
using System.Collections.Generic;
using QualaZo.Common.Objects.PlateReader.Interface;
using QualaZo.Common.Utilities.Geometry;
using QualaZo.LPR.Interface;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface
{
    /// <summary>
    /// A plate read as it is stored and forwarded: its text, time, position, camera names, plate and
    /// context images and custom fields.
    /// </summary>
    public class StorageLicensePlate : IStorageLicensePlate
    {
        public StorageLicensePlate(string lprCameraName, string contextCameraName)
        {
            Guid = Guid.NewGuid();
            LprCameraName = lprCameraName;
            ContextCameraName = contextCameraName;
            CustomFieldsDictionary = new Dictionary<string, CustomField>();
        }

        public StorageLicensePlate(Guid guid, string lprRead, DateTime timeStamp)
            : this((string)null, null)
        {
            Guid = guid;
            LprRead = lprRead;
            TimeStamp = timeStamp;
        }

        public StorageLicensePlate(ILicensePlate licensePlate, Point2d? gpsCoordinates)
            : this(licensePlate, gpsCoordinates, true, true)
        {
        }

        /// <summary>
        /// The read of the plate, with the context image and the plate image only where asked for,
        /// at the GPS position when one is given (else at the plate's own).
        /// </summary>
        public StorageLicensePlate(ILicensePlate licensePlate, Point2d? gpsCoordinates, bool includeContextImage, bool includePlateImage)
            : this(licensePlate.Guid, licensePlate.LprRead, licensePlate.TimeStamp)
        {
            LprCameraName = licensePlate.LprCameraName;
            ContextCameraName = licensePlate.ContextCameraName;
            SourceUrl = licensePlate.SourceUrl;
            LongitudeX = gpsCoordinates?.X ?? licensePlate.LongitudeX;
            LatitudeY = gpsCoordinates?.Y ?? licensePlate.LatitudeY;
            ContextImage = includeContextImage ? licensePlate.ContextImage : null;
            PlateImage = includePlateImage ? licensePlate.LprSubImage : null;
            if (licensePlate.CustomFieldsDictionary != null)
            {
                CustomFieldsDictionary = new Dictionary<string, CustomField>(licensePlate.CustomFieldsDictionary);
            }
        }

        public string ContextCameraName { get; set; }

        public RawImage ContextImage { get; set; }

        public Dictionary<string, CustomField> CustomFieldsDictionary { get; set; }

        public Guid Guid { get; set; }

        public RawImage PlateImage { get; set; }

        public string SourceUrl { get; set; }

        public DateTime TimeStamp { get; set; }

        public bool FromStoreForward { get; set; }

        public string LprRead { get; set; }

        public double LongitudeX { get; set; }

        public double LatitudeY { get; set; }

        public string LprCameraName { get; set; }

        /// <summary>
        /// Lets go of the images.
        /// </summary>
        public void Dispose()
        {
            ContextImage = null;
            PlateImage = null;
        }
    }
}
