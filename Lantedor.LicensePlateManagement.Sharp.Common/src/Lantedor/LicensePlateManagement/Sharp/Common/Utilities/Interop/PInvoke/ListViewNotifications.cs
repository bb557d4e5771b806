/*
 * List view notification codes, negative numbers counting down from the list view base of -100;
 * LVN_ITEMCHANGING shares that base value.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    public enum ListViewNotifications
    {
        LVN_FIRST       = -100,
        LVN_ITEMCHANGING = -100,
        LVN_ITEMCHANGED  = -101,
        LVN_SETDISPINFOA = -151,
        LVN_GETDISPINFOW = -177
    }
}
