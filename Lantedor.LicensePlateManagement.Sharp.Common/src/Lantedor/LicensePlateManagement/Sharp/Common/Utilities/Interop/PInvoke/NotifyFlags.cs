/*
 * Bits marking which tray icon fields are valid; for example, NIF_MESSAGE | NIF_ICON | NIF_TIP
 * gives 0x07.
 */
using System;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    [Flags]
    public enum NotifyFlags
    {
        NIF_MESSAGE = 0x00000001,
        NIF_ICON    = 0x00000002,
        NIF_TIP     = 0x00000004,
        NIF_STATE   = 0x00000008,
        NIF_INFO    = 0x00000010,
        NIF_GUID    = 0x00000020
    }
}
