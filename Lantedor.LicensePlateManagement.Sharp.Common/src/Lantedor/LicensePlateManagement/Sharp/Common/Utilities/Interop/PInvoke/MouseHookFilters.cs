/*
 * Codes naming the kind of modal loop that produced a filtered message. The values 3 and 4 have no
 * name here, so casting them gives unnamed values.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    public enum MouseHookFilters
    {
        MSGF_DIALOGBOX   = 0,
        MSGF_MESSAGEBOX  = 1,
        MSGF_MENU        = 2,
        MSGF_SCROLLBAR   = 5,
        MSGF_NEXTWINDOW  = 6,
    }
}
