/*
 * Reserved negative tags; -1 equals what ExposureTagManager returns for an unknown setting.
 */
namespace EvoInterfaceControl.ContextControl
{
    internal static class ExposureTags
    {
        public const int ExposureTagUnkown = -1;
        public const int ExposureTagBuiltInAutoExposure = -2;
        public const int ExposureTagCalibrationImage = -3;
    }
}
