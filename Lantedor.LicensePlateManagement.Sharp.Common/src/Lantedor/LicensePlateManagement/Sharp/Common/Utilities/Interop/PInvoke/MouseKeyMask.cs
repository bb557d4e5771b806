/*
 * Bits reporting which mouse buttons and modifier keys are held; for example, the left button with
 * Ctrl gives 0x0009.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    public enum MouseKeyMask
    {
        MK_LBUTTON = 0x0001,
        MK_RBUTTON = 0x0002,
        MK_SHIFT   = 0x0004,
        MK_CONTROL = 0x0008,
        MK_MBUTTON = 0x0010
    }
}
