/*
 * Draws calibration overlays onto a Graphics surface: a 20x20 grid of crosses over the LPR image,
 * the outline of that image, or a grid laid out on the world ground plane and projected into an
 * image. ShowCalibration builds points in LPR image pixels, maps them into the context camera
 * through the context unless isLprCamera is set, passes them through the optional
 * relative-conversion delegate, and then draws crosses or a polygon. The ground-plane grid takes
 * its extent from WorldBoundingBox, which back-projects the LPR image corners at height 0, and
 * projects each grid point with WorldToImage. A projection with no value raises
 * ConvertingPointOverTheHorizonException.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using QualaZo.Common.Utilities.Geometry;

namespace QualaZo.Common.Utilities.Calibration
{
    public static class CorrespondenceTool
    {
        #region Delegates and Enums

        /// <summary>
        /// Receives the image points after any camera mapping and returns the list that is drawn,
        /// so it sets the final drawing coordinates.
        /// </summary>
        public delegate List<PointF> ConvertToRelativeDelegate(IEnumerable<PointF> absolutePoints);

        public enum ShowCalibrationType
        {
            LprGrid,
            CalibrationPlaneGrid,
            LprRectangle
        }

        #endregion

        #region Static Methods

        public static void ShowCalibration(Graphics g, ShowCalibrationType showCalibrationType, bool isLprCamera,
            ConvertToRelativeDelegate convertToRelativeDelegate, CalibrationContext context)
        {
            // The pen is disposed once drawing finishes, so it must not escape the call.
            using (var pen = new Pen(Brushes.Green))
            {
                ShowCalibration(g, pen, showCalibrationType, isLprCamera, convertToRelativeDelegate, context);
            }
        }

        public static void ShowCalibration(Graphics g, Pen pen, ShowCalibrationType showCalibrationType,
            bool isLprCamera, ConvertToRelativeDelegate convertToRelativeDelegate, CalibrationContext context)
        {
            List<PointF> pointList = new List<PointF>();
            Size lprImageSize = context.Lpr.ImageSize;

            // This mode returns early and leaves pointList unused; its extent always comes from
            // the LPR camera, even when the context parameters do the projection.
            if (showCalibrationType == ShowCalibrationType.CalibrationPlaneGrid)
            {
                // Non-uniform distance between points.
                RectangleF worldBoundingBox = WorldBoundingBox(context, lprImageSize);

                CalibrationParameters calibrationParameters = isLprCamera ? context.LprCalibrationParameters :
                    context.ContextCalibrationParameters;

                ShowCalibrationWorldGrid(g, pen, isLprCamera, worldBoundingBox, convertToRelativeDelegate,
                    calibrationParameters);

                return;
            }

            // Size minus one keeps the last point on the last pixel; a width of 640 gives x from 0
            // to 639.
            int maxWidth = lprImageSize.Width - 1;
            int maxHeight = lprImageSize.Height - 1;

            if (showCalibrationType == ShowCalibrationType.LprGrid)
            {
                BuildRegularGrid(pointList, numX: 20, numY: 20,
                    minX: 0, minY: 0, maxX: maxWidth, maxY: maxHeight);
            }
            else
            {
                BuildSampledRectangle(pointList,
                    numX: 20, numY: 20, minX: 0, minY: 0, maxX: maxWidth, maxY: maxHeight);
            }

            // Checks if lpr camera do not transform points
            if (!isLprCamera)
            {
                // Points are built in LPR pixels, so any other camera needs them mapped into its
                // own image before drawing.
                pointList = context.FindCorrespondenceLprToContext(pointList);
            }

            if (convertToRelativeDelegate != null)
            {
                pointList = convertToRelativeDelegate(pointList);
            }

            if (showCalibrationType == ShowCalibrationType.LprRectangle)
            {
                Point[] polygonPoints = new Point[pointList.Count];
                int index = 0;
                foreach (PointF p in pointList)
                {
                    // Rounding is needed because DrawPolygon takes integer points; the polygon
                    // closes from the last point back to the first.
                    polygonPoints[index++] = Point.Round(p);
                }
                g.DrawPolygon(pen, polygonPoints);
            }
            else
            {
                DrawCrosses(g, pen, pointList);
            }
        }

        public static void ShowCalibrationWorldGrid(Graphics g, Pen pen, bool isLprCamera,
            RectangleF worldBoundingBox, ConvertToRelativeDelegate convertToRelativeDelegate,
            Interface.ICalibrationParameters calibrationParameters)
        {
            List<PointF> imagePoints = new List<PointF>();

            const int numGridPointsX = 20;
            const int numGridPointsY = 20;

            BuildRegularGrid(imagePoints, numGridPointsX, numGridPointsY,
                minX: worldBoundingBox.Left, minY: worldBoundingBox.Top, maxX: worldBoundingBox.Right,
                maxY: worldBoundingBox.Bottom);

            List<PointF> processedImagePoints = new List<PointF>();
            foreach (PointF imagePoint in imagePoints)
            {
                // Despite the list name, these are world X and Y on the plane Z = 0, and only the
                // result is an image point.
                var p2d = calibrationParameters.WorldToImage(new Point3d(imagePoint.X, imagePoint.Y, 0));

                if (!p2d.HasValue) {
                    throw new CalibrationParameters.ConvertingPointOverTheHorizonException();
                }

                processedImagePoints.Add(p2d.Value.ToPointF());
            }


            if (convertToRelativeDelegate != null)
            {
                processedImagePoints = convertToRelativeDelegate(processedImagePoints);
            }

            DrawCrosses(g, pen, processedImagePoints);
        }

        public static RectangleF WorldBoundingBox(CalibrationContext calibrationContext, Size lprImageSize)
        {
            // Compute a world bounding box.
            // For this, we project the four points of the image to world coordinates while assuming H = 0.
            // We then find the Min/max X and Y world coordinates

            List<Point2d> corners = new List<Point2d>();
            double w = lprImageSize.Width;
            double h = lprImageSize.Height;
            corners.Add(new Point2d(0, 0));
            corners.Add(new Point2d(w, 0));
            corners.Add(new Point2d(w, h));
            corners.Add(new Point2d(0, h));

            // Starting at the extreme opposite values lets the first corner set all four bounds.
            double worldMinX = double.MaxValue;
            double worldMinY = double.MaxValue;
            double worldMaxX = double.MinValue;
            double worldMaxY = double.MinValue;
            foreach (Point2d corner in corners)
            {
                // Each corner is cast onto the ground at height 0; a corner whose ray never meets
                // the ground has no value.
                Point3d? p3d = calibrationContext.LprCalibrationParameters.ImageToWorld(corner, 0);
                if (!p3d.HasValue) {
                    throw new CalibrationParameters.ConvertingPointOverTheHorizonException();
                }

                worldMinX = Math.Min(worldMinX, p3d.Value.X);
                worldMinY = Math.Min(worldMinY, p3d.Value.Y);
                worldMaxX = Math.Max(worldMaxX, p3d.Value.X);
                worldMaxY = Math.Max(worldMaxY, p3d.Value.Y);
            }

            // The rectangle starts at the minimum corner, so Left and Top hold the smallest world
            // X and Y.
            return new RectangleF((float) worldMinX, (float) worldMinY,
                (float) (worldMaxX - worldMinX), (float) (worldMaxY - worldMinY));
        }

        #endregion

        #region Private Methods.

        private static void BuildRegularGrid(List<PointF> points, int numX, int numY,
            float minX, float minY, float maxX, float maxY)
        {
            // Dividing by count minus one puts the first and last points on the bounds; numX and
            // numY must be at least 2 for a finite step. With 20 points over 0 to 639 the step is
            // 639/19, about 33.6.
            float deltaX = (maxX - minX) / (numX - 1);
            float deltaY = (maxY - minY) / (numY - 1);

            // Points come row by row, so a 20x20 grid yields 400 points.
            for (int y = 0; y < numY; y++)
            {
                float ay = minY + y * deltaY;
                for (int x = 0; x < numX; x++)
                {
                    float ax = minX + x * deltaX;
                    points.Add(new PointF(ax, ay));
                }
            }
        }

        private static void BuildSampledRectangle(List<PointF> points, int numX, int numY,
            float minX, float minY, float maxX, float maxY)
        {
            // Each side is split into numX or numY segments and emits that many points, so corners
            // appear once and the total is 2*numX + 2*numY, 80 here. With maxX 639 and numX 20 the
            // step is 31.95.
            float deltaX = (maxX - minX) / numX;
            float deltaY = (maxY - minY) / numY;

            // Rectangle.
            for (int x = 0; x < numX; x++)
            {
                // Horizontal lines.
                float ax = minX + x * deltaX;
                float ay = minY;
                points.Add(new PointF(ax, ay));
            }
            // The right side starts at the top-right corner, which the top loop stops just short
            // of.
            for (int y = 0; y < numY; y++)
            {
                // Vertical lines.
                float ax = maxX;
                float ay = minY + y * deltaY;
                points.Add(new PointF(ax, ay));
            }
            // Counting down from numX walks the bottom edge from the bottom-right corner back
            // toward the left, keeping the outline in drawing order for the polygon.
            for (int x = numX; x > 0; x--)
            {
                // Horizontal lines.
                float ax = minX + x * deltaX;
                float ay = maxY;
                points.Add(new PointF(ax, ay));
            }
            // Stopping above zero leaves the top-left corner out, since the outline's first point
            // already holds it.
            for (int y = numY; y > 0; y--)
            {
                // Vertical lines.
                float ax = minX;
                float ay = minY + y * deltaY;
                points.Add(new PointF(ax, ay));
            }
        }

        private static void DrawCrosses(Graphics g, Pen pen, IEnumerable<PointF> points)
        {
            // Draw crosses
            foreach (PointF p in points)
            {
                // Each cross is centred on the rounded point with 5-pixel arms, 11 pixels across.
                int x = (int)Math.Round(p.X);
                int y = (int)Math.Round(p.Y);
                g.DrawLine(pen, x - 5, y, x + 5, y);
                g.DrawLine(pen, x, y - 5, x, y + 5);
            }
        }

        #endregion
    } // class
} // namespace
