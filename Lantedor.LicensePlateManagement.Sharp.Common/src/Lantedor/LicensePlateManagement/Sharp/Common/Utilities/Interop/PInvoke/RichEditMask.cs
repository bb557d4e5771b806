/*
 * Bits selecting which paragraph format fields take effect, one bit each and listed out of numeric
 * order.
 */
using System;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    [Flags]
    public enum RichEditMask
    {
        PFM_ALIGNMENT      = 8,
        PFM_BORDER         = 2048,
        PFM_LINESPACING    = 256,
        PFM_NUMBERING      = 32,
        PFM_NUMBERINGSTART = 32768,
        PFM_NUMBERINGSTYLE = 8192,
        PFM_NUMBERINGTAB   = 16384,
        PFM_OFFSET         = 4,
        /// <summary>
        /// This is bit 31, 0x80000000, written as int.MinValue because the enum's underlying type
        /// is int.
        /// </summary>
        PFM_OFFSETINDENT   = -2147483648,
        PFM_RIGHTINDENT    = 2,
        PFM_SHADING        = 4096,
        PFM_SPACEAFTER     = 128,
        PFM_SPACEBEFORE    = 64,
        PFM_STARTINDENT    = 1,
        PFM_STYLE          = 1024,
        PFM_TABSTOPS       = 16
    }
}
