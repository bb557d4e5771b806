using System;
using System.Collections.Generic;
using QualaZo.Common.Utilities.Geometry;
using QualaZo.LPR.Interface;

namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    /// <summary>
    /// Will return image coordinates
    /// </summary>
    public class LprToContextFromRectangles : ILprToContext
    {
        private readonly double m_scaling;
        private readonly double m_xTranslation;
        private readonly double m_yTranslation;

        /// <summary>
        /// Initializes a new instance of the <see cref="LprToContextFromRectangles"/> class.
        /// </summary>
        /// <param name="lpr">Rectangle observed by LPR camera</param>
        /// <param name="context">Rectangle observed by Context camera</param>
        public LprToContextFromRectangles(System.Drawing.Rectangle lpr, System.Drawing.Rectangle context)
        {
            double diag1 = Math.Sqrt(lpr.Width * lpr.Width + lpr.Height * lpr.Height);
            double diag2 = Math.Sqrt(context.Width * context.Width + context.Height * context.Height);

            m_scaling = diag2 / diag1;

            if (double.IsNaN(m_scaling) || double.IsInfinity(m_scaling))
            {
                throw new Exception($"{nameof(LprToContextFromRectangles)} Invalid scaling. Lpr {lpr.ToString()}, Context {context.ToString()}.");
            }
            m_xTranslation = context.X - (lpr.X * m_scaling);
            m_yTranslation = context.Y - (lpr.Y * m_scaling);
        }

        /// <summary>
        /// Given a point in the lpr space, find the corresponding point in the context space
        /// </summary>
        /// <param name="lprPoints">The point to transform.</param>
        /// <returns>The new location.</returns>
        public IList<Point2d> FindCorrespondenceLprToContext(IEnumerable<Point2d> lprPoints)
        {
            var contextPoints = new List<Point2d>();
            foreach (var lprPoint in lprPoints)
            {
                contextPoints.Add(new Point2d((lprPoint.X * m_scaling) + m_xTranslation, (lprPoint.Y * m_scaling) + m_yTranslation));
            }

            return contextPoints;
        }
    }
}
