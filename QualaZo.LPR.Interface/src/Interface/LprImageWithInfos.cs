using System;
using QualaZo.Common.Utilities;
using QualaZo.Common.Utilities.Geometry;

namespace QualaZo.LPR.Interface
{
    /// <summary>
    /// <para>Contains both an image and its corresponding location in the source image.</para>
    /// <para>For example:</para>
    /// - <see cref="Image"/> contains cropped image of the vehicle that was used by lpr.
    /// - <see cref="WholePlateCornersInSourceImage"/> contains coordinates on the vehicle cropped image of
    /// the area that lpr used to find the plate.
    /// </summary>
    public class LprImageWithInfos : IDisposable
    {
        public ISimpleImage Image
        {
            get; private set;
        }
        public Point2d[] WholePlateCornersInSourceImage { get; }

        public LprImageWithInfos(ISimpleImage image, Point2d[] wholePlateCornersInSourceImage)
        {
            Image = image;
            WholePlateCornersInSourceImage = wholePlateCornersInSourceImage;
        }

        public void Dispose()
        {
            Image = null;
        }

        public override string ToString()
        {
            return Image?.Name ?? "";
        }
    }
}
