/*
 * Auto-exposure contract: Start with parameters, pass each frame's metadata to SetNextExposure,
 * and receive new settings through NewExposureRequested.
 */
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.ContextControl
{
    internal interface IContextAutoExposure
    {
        event NewExposureRequestedDelegate NewExposureRequested;
        ILog VerboseLog { set; }
        void SetNextExposure(IContextImageMetaData metaData);
        void Start(ContextAutoExposureParameters parameters);
    }
}
