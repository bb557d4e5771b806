using System;
using System.Collections.Generic;
using QualaZo.Common.Utilities;
using QualaZo.Common.Utilities.Geometry;

namespace QualaZo.LPR.Interface
{
    /// <summary>
    /// Contains an image and the whole plate located in that image.
    /// Provides ability to dispose or release the image to restrict its availability.
    /// </summary>
    public class ContextImageWithInfos : IDisposable
    {
        public ISimpleImage Image
        {
            get; private set;
        }
        public IList<Point2d> WholePlateCorners { get; }

        public ContextImageWithInfos(ISimpleImage image, IList<Point2d> wholePlateCorners)
        {
            Image = image;
            WholePlateCorners = wholePlateCorners;
        }


        public void Dispose()
        {
            Image = null;
        }
    }
}
