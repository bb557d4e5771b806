using System.Collections.Generic;
using System.Drawing;

namespace QualaZo.Common.Utilities.Geometry
{
	/// <summary>
	/// An algorithm that calculates the error corresponding to a line and a set of points.
	/// </summary>
	public interface IErrorEstimator
	{
		/// <summary>
		/// Calculates the error of a line from a subset of points.
		/// </summary>
		/// <param name="points">SET of points.</param>
		/// <param name="leftIndex">Index of leftmost point (inclusive).</param>
		/// <param name="rightIndex">Index of rightmost point (inclusive).</param>
		/// <param name="bias">Offset of the line from the origin.</param>
		/// <param name="slope">Slope of the line.</param>
		/// <param name="isTop">Indicates that the line is above the points or below the points.</param>
		/// <param name="numberOfPointsUsed">Number of points used in calculation(for average error calculation).</param>
		float CalculateError(
			List<Point> points, int leftIndex, int rightIndex, float bias, float slope, bool isTop, out int numberOfPointsUsed);
	}
}
