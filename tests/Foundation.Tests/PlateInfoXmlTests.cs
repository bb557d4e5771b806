using System;
using QualaZo.Common.Utilities.Geometry;
using QualaZo.LPR.Interface;
using Xunit;

namespace Foundation.Tests
{
	public class PlateInfoXmlTests
	{
		[Fact]
		public void PlateInfoRoundTripsThroughItsXml ()
		{
			var plate = new PlateInfo ("ABC123", "ABC123", new[] { 0.5f, 0.25f }) {
				WholePlateCornersInSourceImage = new[] { new Point2d (0.1, -2.5e-7), new Point2d (1234.5678901234, 1.0 / 3) },
				TimeStamp = new DateTime (2020, 1, 2, 3, 4, 5),
				Left = 7,
			};
			string xml;
			plate.Serialize (out xml);

			var read = new PlateInfo (System.Text.Encoding.UTF8.GetBytes (xml));

			Assert.Equal ("ABC123", read.Read);
			Assert.Equal (new[] { 0.5f, 0.25f }, read.Scores);
			Assert.Equal (plate.WholePlateCornersInSourceImage, read.WholePlateCornersInSourceImage);
			Assert.Equal (plate.TimeStamp, read.TimeStamp);
			Assert.Equal (7, read.Left);
		}
	}
}
