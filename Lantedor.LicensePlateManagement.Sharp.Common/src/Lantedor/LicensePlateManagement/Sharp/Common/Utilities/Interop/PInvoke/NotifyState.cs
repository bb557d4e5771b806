/*
 * Tray icon state bits for hidden and shared icons, which combine to 0x3.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    public enum NotifyState
    {
        NIS_HIDDEN     = 0x00000001,
        NIS_SHAREDICON = 0x00000002
    }
}
