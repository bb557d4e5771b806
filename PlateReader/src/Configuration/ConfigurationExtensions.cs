/*
 * Builds an LPR-to-context mapping from two configured point pairs, treating each pair as opposite
 * corners, and returns null if either rectangle is all zeros.
 */
using System.Drawing;

namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    public static class ConfigurationExtensions
    {
        public static QualaZo.LPR.Interface.ILprToContext GetLprToContext(this VehicleDetectionConfiguration c)
        {
            var lprRectangle = ToRectangle(c.LprImagePointA, c.LprImagePointB);
            var contextRectangle = ToRectangle(c.ContextImagePointA, c.ContextImagePointB);
            if (lprRectangle == new Rectangle()
                || contextRectangle == new Rectangle())
            {
                return null;
            }
            return new LprToContextFromRectangles(lprRectangle, contextRectangle);
        }

        private static Rectangle ToRectangle(Point a, Point b)
        {
            // Width and height are b minus a, e.g. a=(10,20), b=(110,70) gives 100x50 at (10,20).
            return new Rectangle(a, new Size(b.X - a.X, b.Y - a.Y));
        }
    }
}
