/*
 * List view custom-draw data: NMCUSTOMDRAW followed by the text and background colors and the
 * subitem being drawn.
 */
using System;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    public struct NMLVCUSTOMDRAW
    {
        public NMCUSTOMDRAW nmcd;
        public UInt32       clrText;
        public UInt32       clrTextBk;
        public int          iSubItem;
    }
}
