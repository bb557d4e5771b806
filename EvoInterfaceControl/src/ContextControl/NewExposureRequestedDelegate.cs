/*
 * Handler signature carrying the ExposureSettings that auto-exposure requests.
 */
namespace EvoInterfaceControl.ContextControl
{
    internal delegate void NewExposureRequestedDelegate(ExposureSettings exposureSettings);
}
