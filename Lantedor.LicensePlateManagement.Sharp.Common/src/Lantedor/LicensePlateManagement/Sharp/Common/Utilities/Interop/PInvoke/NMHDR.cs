/*
 * Opens every notification block with the sender window, the control id and the notification code,
 * which is negative for the codes defined here.
 */
using System;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    public struct NMHDR
    {
        public IntPtr hwndFrom;
        public IntPtr idFrom;
        public int    code;
    }
}
