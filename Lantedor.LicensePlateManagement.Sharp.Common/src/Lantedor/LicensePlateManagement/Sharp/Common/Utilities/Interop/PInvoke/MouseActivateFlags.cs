/*
 * Answers a mouse-activation query by pairing whether the window activates with whether the click
 * message is kept, and values 1 to 4 are alternatives rather than bits.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    public enum MouseActivateFlags
    {
        // Activates the window, and does not discard the mouse message.
        MA_ACTIVATE = 1,

        // Activates the window, and discards the mouse message.
        MA_ACTIVATEANDEAT = 2,

        // Does not activate the window, and does not discard the mouse message.
        MA_NOACTIVATE = 3,

        // Does not activate the window, but discards the mouse message.
        MA_NOACTIVATEANDEAT = 4
    }
}
