using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using QualaZo.Common.Objects.PlateReader.Interface;

namespace Lantedor.LicensePlateManagement.PlateReader
{
    /// <summary>
    /// Checks a vehicle detection polygon drawn on the context image (width x height): it needs
    /// three vertexes or more, all inside the image, edges that do not cross, and an area.
    /// </summary>
    internal static class VehicleDetectionPolygonValidater
    {
        public static VehicleDetectionPolygonValidity CheckPolygonValidity(int width, int height, IEnumerable<Point> polygon, ILprAdapter lprAdapter)
        {
            var points = polygon?.ToList() ?? new List<Point>();
            if (points.Count < 3)
            {
                return VehicleDetectionPolygonValidity.TooFewVertexes;
            }

            if (points.Any(p => p.X < 0 || p.Y < 0 || p.X >= width || p.Y >= height))
            {
                return VehicleDetectionPolygonValidity.HasVertexOutsideOfContextFov;
            }

            if (IsSelfIntersecting(points))
            {
                return VehicleDetectionPolygonValidity.SelfIntersecting;
            }

            if (TwiceArea(points) == 0)
            {
                return VehicleDetectionPolygonValidity.TooSmall;
            }

            return VehicleDetectionPolygonValidity.Valid;
        }

        private static long TwiceArea(IList<Point> points)
        {
            long sum = 0;
            for (int i = 0; i < points.Count; i++)
            {
                var a = points[i];
                var b = points[(i + 1) % points.Count];
                sum += (long)a.X * b.Y - (long)b.X * a.Y;
            }

            return sum < 0 ? -sum : sum;
        }

        /// <summary>
        /// True when two edges that do not share a vertex touch or cross.
        /// </summary>
        private static bool IsSelfIntersecting(IList<Point> points)
        {
            int count = points.Count;
            for (int i = 0; i < count; i++)
            {
                for (int j = i + 1; j < count; j++)
                {
                    bool adjacent = j == i + 1 || (i == 0 && j == count - 1);
                    if (!adjacent && SegmentsIntersect(points[i], points[(i + 1) % count], points[j], points[(j + 1) % count]))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static bool SegmentsIntersect(Point p1, Point p2, Point q1, Point q2)
        {
            long d1 = Cross(q1, q2, p1);
            long d2 = Cross(q1, q2, p2);
            long d3 = Cross(p1, p2, q1);
            long d4 = Cross(p1, p2, q2);

            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
            {
                return true;
            }

            return (d1 == 0 && OnSegment(q1, q2, p1)) || (d2 == 0 && OnSegment(q1, q2, p2)) ||
                   (d3 == 0 && OnSegment(p1, p2, q1)) || (d4 == 0 && OnSegment(p1, p2, q2));
        }

        private static long Cross(Point a, Point b, Point c) => (long)(b.X - a.X) * (c.Y - a.Y) - (long)(b.Y - a.Y) * (c.X - a.X);

        private static bool OnSegment(Point a, Point b, Point c) =>
            System.Math.Min(a.X, b.X) <= c.X && c.X <= System.Math.Max(a.X, b.X) &&
            System.Math.Min(a.Y, b.Y) <= c.Y && c.Y <= System.Math.Max(a.Y, b.Y);
    }
}
