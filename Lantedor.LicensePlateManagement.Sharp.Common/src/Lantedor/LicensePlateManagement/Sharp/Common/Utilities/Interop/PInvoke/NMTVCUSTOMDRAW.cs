/*
 * Tree view custom-draw data: NMCUSTOMDRAW, the text colors, and iLevel, which is the item's
 * nesting depth.
 */
using System;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    public struct NMTVCUSTOMDRAW
    {
        public NMCUSTOMDRAW nmcd;
        public UInt32 clrText;
        public UInt32 clrTextBk;
        public int    iLevel;
    }
}
