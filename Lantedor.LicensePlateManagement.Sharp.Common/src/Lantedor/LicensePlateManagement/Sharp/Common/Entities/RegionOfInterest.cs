/*
 * Outlines an area of an image as a list of points, together with the image height and width the
 * points refer to. A new instance has an empty point list and zero dimensions.
 */
using System.Collections.Generic;
using Lantedor.Geometry;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Entities
{
    public class RegionOfInterest
    {
        #region Constructors

        public RegionOfInterest()
        {
            Coordinates = new List<Point2D>();
            ImageHeight = 0;
            ImageWidth = 0;
        }

        #endregion Constructors

        #region Properties

        public List<Point2D> Coordinates { get; set; }

        public int ImageHeight { get; set; }

        public int ImageWidth { get; set; }

        #endregion Properties
    }
}
