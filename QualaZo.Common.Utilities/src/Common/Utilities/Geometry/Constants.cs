using System;

namespace QualaZo.Common.Utilities.Geometry
{
	/// <summary>
	/// Some useful geometry constants.
	/// </summary>
	[Serializable]
	public static class Constants
	{
		/// <summary>
		/// Units of angles.
		/// </summary>
		[Serializable]
		public enum Units
		{
			Radian,
			Degree,
			MapDegree
		}

		/// <summary>
		/// Conversion factor between degree and radian.
		/// </summary>
		public const double DegreeToRadian = Math.PI / 180d;

		/// <summary>
		/// Conversion factor between radian to degree.
		/// </summary>
		public const double RadianToDegree = 180d / Math.PI;

		/// <summary>
		/// Number "Pi" divided by 2.
		/// </summary>
		public const double PiOver2 = Math.PI / 2d;

		/// <summary>
		/// Number "Pi" times 2.
		/// </summary>
		public const double PiTimes2 = Math.PI * 2d;
	}
}
