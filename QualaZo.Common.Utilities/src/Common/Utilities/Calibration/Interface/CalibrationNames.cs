/*
 * Holds the calibration library's file name as a shared constant.
 */
namespace QualaZo.Common.Utilities.Calibration.Interface
{
	public static class CalibrationNames
	{
		public const string DllName = "QualaZo.Calibration.dll";
	}
}
