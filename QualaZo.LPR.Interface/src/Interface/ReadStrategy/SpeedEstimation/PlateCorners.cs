using System.Drawing;

namespace QualaZo.LPR.Interface.ReadStrategy.SpeedEstimation
{
    /// <summary>
    /// All 8 points of a plate in the images.
    /// </summary>
    public class PlateCorners
    {
        #region Properties
        /// <summary>
        /// Corner points of the plate in the image A.
        /// </summary>
        public PlateCornersInOneImage CornersInImageA { get; set; }

        /// <summary>
        /// Corner points of the plate in the image B.
        /// </summary>
        public PlateCornersInOneImage CornersInImageB { get; set; }

        #endregion Properties
    }

    /// <summary>
    /// 4 points of a plate in one image.
    /// </summary>
    public class PlateCornersInOneImage
    {
        #region Properties
        /// <summary>
        /// The top left and bottom left corners of the plate in the image.
        /// </summary>
        public PointF Left { get; set; }

        /// <summary>
        /// The top right and bottom right corners of the plate in the image.
        /// </summary>
        public PointF Right { get; set; }

        #endregion Properties
    }
}
