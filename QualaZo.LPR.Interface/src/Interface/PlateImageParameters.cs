using QualaZo.Common.Utilities.Geometry;
using System.Runtime.InteropServices;

namespace QualaZo.LPR.Interface
{
    //<summary>
    // This class implements the input image parameters that define a plate image request object. 
    //</summary>
    [Guid("369B8633-D022-4140-BE61-1650E9F9811B")]
    public class PlateImageParameters
    {
        /// <summary>
        /// The plate.
        /// </summary>
        public RectangleWithSlope RectangleWithSlope;

        /// <summary>
        /// This constructor initializes a default instance of the <see cref="PlateImageParameters"/> class.
        /// </summary>
        public PlateImageParameters() { }

        /// <summary>
        /// This constructor initializes a new instance of the <see cref="PlateImageParameters"/> class.
        /// </summary>
        public PlateImageParameters(RectangleWithSlope rectangleWithSlope)
        {
            RectangleWithSlope = rectangleWithSlope;
        }

        /// <summary>
        /// This is a copy constructor.
        /// </summary>
        public PlateImageParameters(PlateImageParameters plateImageParameters)
        {
            RectangleWithSlope = plateImageParameters.RectangleWithSlope;
        }

        /// <summary>
        /// This method clones an object.
        /// </summary>
        public PlateImageParameters Clone()
        {
            return new PlateImageParameters(this);
        }
    }
}
