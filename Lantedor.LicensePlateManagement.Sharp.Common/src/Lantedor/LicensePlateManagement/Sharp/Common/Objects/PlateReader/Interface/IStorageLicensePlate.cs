/*
 * Disposable plate record for storage that holds the read text, time, position, camera names,
 * images, custom fields and a FromStoreForward flag. Unlike ILicensePlate, it has a single
 * PlateImage, and its custom field dictionary can be replaced through a setter.
 */
using QualaZo.Common.Objects.PlateReader.Interface;
using System;
using System.Collections.Generic;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface
{
    public interface IStorageLicensePlate : IDisposable
    {
        string ContextCameraName { get; set; }

        RawImage ContextImage { get; set; }

        Dictionary<string, QualaZo.LPR.Interface.CustomField> CustomFieldsDictionary { get; set; }

        Guid Guid { get; set; }

        RawImage PlateImage { get; set; }

        string SourceUrl { get; set; }

        DateTime TimeStamp { get; set; }

        bool FromStoreForward { get; set; }

        string LprRead { get; set; }

        double LongitudeX { get; set; }

        double LatitudeY { get; set; }

        string LprCameraName { get; set; }
    }
}
