/*
 * Adds input pin states to the general image metadata contract.
 */
using Quanevik;
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.LprControl
{
    public interface ILprImageMetaData : IImageMetaData
    {
        bool[] InputPinStates { get; }
    }
}
