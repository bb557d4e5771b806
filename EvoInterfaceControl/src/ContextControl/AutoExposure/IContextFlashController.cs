/*
 * Maps a gain to a relative flash duration, with a Reset that takes fresh parameters.
 */
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.ContextControl.AutoExposure
{
    internal interface IContextFlashController
    {
        double ComputeFlashRelativeDuration(Gain gain);
        void Reset(ContextFlashControllerParameters parameters);
    }
}
