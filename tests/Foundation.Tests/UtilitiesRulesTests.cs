using System.Threading;
using QualaZo.Common.Utilities.Calibration;
using QualaZo.Common.Utilities.Geometry;
using QualaZo.Common.Utilities.MathUtilities;
using QualaZo.Common.Utilities.RegexUtilities;
using QualaZo.Common.Utilities.Time;
using Xunit;

namespace Foundation.Tests
{
	public class UtilitiesRulesTests
	{
		[Fact]
		public void PerformanceTimerMeasuresWithoutKernel32 ()
		{
			var timer = new PerformanceTimer ();
			Thread.Sleep (30);
			timer.Stop ();

			Assert.InRange (timer.TimeSpan.TotalMilliseconds, 20, 10000);
		}

		[Fact]
		public void LeastSquareFitFindsRotationScaleAndTranslation ()
		{
			// Q is P turned a quarter turn, doubled and moved by (3, 4).
			var fit = new LeastSquareFit ();
			foreach (var p in new[] { new Point2d (0, 0), new Point2d (1, 0), new Point2d (0, 2), new Point2d (-1, 1) })
				fit.Add (p, new Point2d (-2 * p.Y + 3, 2 * p.X + 4));

			var mapped = new Point2d (1, 1) * fit.Transform;

			Assert.Equal (1, mapped.X, 9);
			Assert.Equal (6, mapped.Y, 9);
			Assert.Equal (0, fit.ErrorAverage, 9);
		}

		[Fact]
		public void InverseTransformOfARotatedFrameGivesBackTheSegment ()
		{
			// The frame is turned by the 3-4-5 angle: both directions are 5 long.
			var corner = new System.Drawing.Point (100, 50);
			var hDir = new System.Drawing.Point (3, 4);
			var vDir = new System.Drawing.Point (-4, 3);
			var segment = new IntSegment (new System.Drawing.Point (5, 10), new System.Drawing.Point (10, 0));

			var mapped = IntSegment.Transform (new[] { segment }, corner, hDir, vDir);
			var back = IntSegment.InverseTransform (mapped, corner, hDir, vDir);

			Assert.Equal (segment.From, back[0].From);
			Assert.Equal (segment.To, back[0].To);
		}

		[Fact]
		public void RotationsReadBackAndPosesInvert ()
		{
			// The stored calibration angles are read back by ComputeRotationAngleZyx.
			double x, y, z;
			Matrix.ComputeRotationAngleZyx (Matrix.BuildRotationMatrixZyx (0.1, -0.2, 0.3), out x, out y, out z);
			Assert.Equal (0.1, x, 9);
			Assert.Equal (-0.2, y, 9);
			Assert.Equal (0.3, z, 9);

			var pose = new Pose (Matrix.BuildRotationMatrixAxisAngle (new Vector3d (0, 0.6, 0.8), 0.7));
			pose.MoveB (new Vector3d (10, -20, 30));
			var point = new Point3d (1, 2, 3);
			var back = Pose.GetReversePose (pose).ConvertAtoB (pose.ConvertAtoB (point));
			Assert.Equal (point.X, back.X, 9);
			Assert.Equal (point.Y, back.Y, 9);
			Assert.Equal (point.Z, back.Z, 9);
		}

		[Fact]
		public void FilePathNeedsADotBeforeItsExtension ()
		{
			Assert.True (RegexUtility.IsValidExpression (RegexType.FilePath, @"C:\Logs\run.txt"));
			Assert.False (RegexUtility.IsValidExpression (RegexType.FilePath, @"C:\Logs\runtxt"));
		}
	}
}
