/*
 * Reflected message codes, each built as the matching WM member plus OCM__BASE, which is 0x2000.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    public enum ReflectedMessages
    {
        /// <summary>
        /// Every code below is computed from this base, so changing it shifts them all at once.
        /// </summary>
        OCM__BASE            = 0x2000,
        OCM_COMMAND          = (OCM__BASE + WM.COMMAND),
        OCM_CTLCOLORBTN      = (OCM__BASE + WM.CTLCOLORBTN),
        OCM_CTLCOLOREDIT     = (OCM__BASE + WM.CTLCOLOREDIT),
        OCM_CTLCOLORDLG      = (OCM__BASE + WM.CTLCOLORDLG),
        OCM_CTLCOLORLISTBOX  = (OCM__BASE + WM.CTLCOLORLISTBOX),
        OCM_CTLCOLORMSGBOX   = (OCM__BASE + WM.CTLCOLORMSGBOX),
        OCM_CTLCOLORSCROLLBAR= (OCM__BASE + WM.CTLCOLORSCROLLBAR),
        OCM_CTLCOLORSTATIC   = (OCM__BASE + WM.CTLCOLORSTATIC),
        OCM_CTLCOLOR         = (OCM__BASE + WM.CTLCOLOR),
        OCM_DRAWITEM         = (OCM__BASE + WM.DRAWITEM),
        OCM_MEASUREITEM      = (OCM__BASE + WM.MEASUREITEM),
        OCM_DELETEITEM       = (OCM__BASE + WM.DELETEITEM),
        OCM_VKEYTOITEM       = (OCM__BASE + WM.VKEYTOITEM),
        OCM_CHARTOITEM       = (OCM__BASE + WM.CHARTOITEM),
        OCM_COMPAREITEM      = (OCM__BASE + WM.COMPAREITEM),
        OCM_HSCROLL          = (OCM__BASE + WM.HSCROLL),
        OCM_VSCROLL          = (OCM__BASE + WM.VSCROLL),
        OCM_PARENTNOTIFY     = (OCM__BASE + WM.PARENTNOTIFY),
        /// <summary>
        /// Subtracting OCM__BASE from any of these codes gives back the WM value it mirrors; for
        /// example, OCM_NOTIFY minus 0x2000 is WM.NOTIFY.
        /// </summary>
        OCM_NOTIFY           = (OCM__BASE + WM.NOTIFY)
    }
}
