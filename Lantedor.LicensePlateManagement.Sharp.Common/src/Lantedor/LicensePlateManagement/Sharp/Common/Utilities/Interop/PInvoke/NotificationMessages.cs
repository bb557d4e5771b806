/*
 * Common control codes that count down from NM_FIRST at zero, so NM_CUSTOMDRAW is -12 and
 * NM_NCHITTEST is -14.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    public enum NotificationMessages
    {
        NM_FIRST         = 0x00000000,
        NM_CUSTOMDRAW    = (NM_FIRST - 12),
        NM_NCHITTEST     = (NM_FIRST - 14)
    }
}
