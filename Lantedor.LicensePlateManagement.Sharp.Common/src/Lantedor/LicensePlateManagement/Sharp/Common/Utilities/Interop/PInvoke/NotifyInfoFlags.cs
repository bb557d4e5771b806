/*
 * Balloon flags, with the icon kind held as a small number in the low four bits and the sound
 * suppressed by a separate bit.
 */
using System;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    [Flags]
    public enum NotifyInfoFlags
    {
        NIIF_NONE       = 0x00000000,
        NIIF_INFO       = 0x00000001,
        NIIF_WARNING    = 0x00000002,
        /// <summary>
        /// NIIF_ERROR equals NIIF_INFO | NIIF_WARNING, so find the icon kind by masking with
        /// NIIF_ICONMASK and comparing, not by testing single bits.
        /// </summary>
        NIIF_ERROR      = 0x00000003,
        NIIF_ICONMASK   = 0x0000000F,
        NIIF_NOSOUND    = 0x00000010
    }
}
