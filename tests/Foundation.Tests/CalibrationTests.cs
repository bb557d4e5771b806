using System.IO;
using QualaZo.Common.Utilities.Calibration.Interface;
using QualaZo.Common.Utilities.Factory;
using QualaZo.Common.Utilities.Geometry;
using Xunit;

namespace Foundation.Tests
{
	public class CalibrationTests
	{
		/// <summary>
		/// 38 bytes in the format v1 that LprCamera hands to CreateFromCompressedData: a camera
		/// 5 m above the ground looking straight down, with a little lens distortion.
		/// </summary>
		static byte[] CompressedCalibration ()
		{
			var stream = new MemoryStream ();
			using (var writer = new BinaryWriter (stream)) {
				writer.Write ((byte)1);
				writer.Write ((byte)0); writer.Write ((byte)0); writer.Write ((byte)0);
				writer.Write (8f); writer.Write (6f);
				writer.Write (0.001f); writer.Write (0f);
				for (int i = 0; i < 6; i++)
					writer.Write ((ushort)0);
				writer.Write ((short)0); writer.Write ((short)0); writer.Write ((short)5000);
			}
			return stream.ToArray ();
		}

		[Fact]
		public void ClassFactoryCreatesTheCalibrationFactoryFromItsDllAndNullForAMissingDll ()
		{
			Assert.NotNull (ClassFactory<ICalibrationFactory>.Create ("QualaZo.Calibration.dll"));
			Assert.Null (ClassFactory<ICalibrationFactory>.Create ("QualaZo.Missing.dll"));
		}

		[Fact]
		public void CalibrationContextMapsImageToWorldAndBack ()
		{
			var context = ClassFactory<ICalibrationFactory>.Create ("QualaZo.Calibration.dll").CreateFromCompressedData (CompressedCalibration ());

			var imagePoint = new Point2d (700.5, 120.25);
			var world = context.Lpr.ImageToWorld (imagePoint, 0);
			Assert.True (world.HasValue);
			Assert.Equal (0, world.Value.Z, 6);
			var back = context.Lpr.WorldToImage (world.Value).Value;
			Assert.Equal (imagePoint.X, back.X, 3);
			Assert.Equal (imagePoint.Y, back.Y, 3);
		}
	}
}
