/*
 * Declares image-analysis services: scoring plate exposure inside a sloped rectangle, mapping LPR
 * image points to context image points, and extracting plate pixels into a byte array passed by
 * reference.
 */
using System.Collections.Generic;
using QualaZo.Common.Utilities;
using QualaZo.Common.Utilities.Geometry;

namespace QualaZo.LPR.Interface
{
    public interface IExposureEvaluator
    {
        float EvaluatePlateExposure(ISimpleImage inputImage, RectangleWithSlope rectangleWithSlope);
    }

    public interface ILprToContext
    {
        IList<Point2d> FindCorrespondenceLprToContext(IEnumerable<Point2d> lprPoints);
    }

    public interface IPlateExtractor
    {
        void GetPlateImage(ISimpleImage SimpleImage, PlateInfo plateInfo, out int Width, out int Height, ref byte[] pixels);
    }
}
