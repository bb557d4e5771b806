/*
 * Contract for one plate read: the recognized text, when and where it was taken, the context,
 * plate and sub-plate images with their camera names, and custom fields. It also gives the plate's
 * position in the source image as edge coordinates, a context boundary and corner points.
 */
using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Geometry;
using QualaZo.Common.Utilities.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface
{
    public interface ILicensePlate
    {
        Guid Guid { get; set; }

        string LprRead { get; set; }

        DateTime TimeStamp { get; set; }

        TimeSpan TimeSpan { get; set; }

        double LongitudeX { get; set; }

        double LatitudeY { get; set; }

        RawImage ContextImage { get; set; }

        RawImage LprImage { get; set; }

        RawImage LprSubImage { get; set; }

        string ContextCameraName { get; set; }

        string LprCameraName { get; set; }

        /// <summary>
        /// CustomFieldsDictionary has no setter, so callers change the dictionary it returns rather
        /// than replacing it.
        /// </summary>
        Dictionary<string, QualaZo.LPR.Interface.CustomField> CustomFieldsDictionary { get; }

        string SourceUrl { get; set; }

        int Left { get; set; }

        int Right { get; set; }

        int Top { get; set; }

        int Bottom { get; set; }

        Rectangle2d ContextBoundary { get; set; }

        bool ContextImageAssociationReliable { get; set; }

        string Read { get; }

        Point[] PlateImageCornersInSourceImage { get; }

        float FocusQuality { get; set; }

        ILicensePlate Clone();
    }
}
