/*
 * Tray icon operations are numbered 0 to 4 in sequence rather than as bits, so they are not
 * combined.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    public enum NotifyCommand
    {
        NIM_ADD        = 0x00000000,
        NIM_MODIFY     = 0x00000001,
        NIM_DELETE     = 0x00000002,
        NIM_SETFOCUS   = 0x00000003,
        NIM_SETVERSION = 0x00000004
    }
}
