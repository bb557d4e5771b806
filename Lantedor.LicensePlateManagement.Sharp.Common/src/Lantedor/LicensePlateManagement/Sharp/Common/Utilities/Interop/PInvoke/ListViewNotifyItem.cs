/*
 * Flags for finding list view items by state or by direction, where each nonzero value is a single
 * bit so several combine with OR.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    public enum ListViewNotifyItem
    {
        LVNI_ALL = 0x0000,

        LVNI_FOCUSED  = 0x0001,
        /// <summary>
        /// For example, LVNI_FOCUSED | LVNI_SELECTED gives 0x0003, while LVNI_ALL, being zero, adds
        /// nothing to a combination.
        /// </summary>
        LVNI_SELECTED = 0x0002,
        LVNI_CUT      = 0x0004,

        LVNI_DROPHILITED = 0x0008,
        LVNI_ABOVE       = 0x0100,
        LVNI_BELOW       = 0x0200,
        LVNI_TOLEFT      = 0x0400,
        LVNI_TORIGHT     = 0x0800
    }
}
