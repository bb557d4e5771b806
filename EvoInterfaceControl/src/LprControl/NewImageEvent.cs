/*
 * Declares the callback signature that receives image bytes with their metadata.
 */
using Quanevik;
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.LprControl
{
    public delegate void NewLprImageReceivedDelegate(
        byte[] dataBytes,
        ILprImageMetaData metaData);
}
