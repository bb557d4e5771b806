/*
 * Computes an iris fraction from the next planned exposure and gain and the current fraction;
 * Reset applies new parameters.
 */
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.ContextControl.AutoExposure
{
    internal interface IContextAutoIris
    {
        double ComputeIrisRelativeFraction(ExposureAndGain nextPlannedExposureAndGain, double currentIrisFraction);
        void Reset(AutoIrisParameters parameters);
    }
}
