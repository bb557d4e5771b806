/*
 * Pairs a native callback function pointer with a pointer-sized value that is handed back to that
 * callback on each call.
 */
using System;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    public struct MINIDUMP_CALLBACK_INFORMATION
    {
        public IntPtr CallbackRoutine;
        public IntPtr CallbackParam;
    }
}
