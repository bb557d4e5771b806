/*
 * Lists the three requests that CalibrationImageRequested passes to its listeners.
 */
namespace EvoInterfaceControl.Context
{
    internal enum CalibrationImageRequestType
    {
        CloseIrisAndStayAtRequestedExposure,
        StopClosedIrisRequest,
        GoToRequestedExposureForSingleFrame
    }
}
