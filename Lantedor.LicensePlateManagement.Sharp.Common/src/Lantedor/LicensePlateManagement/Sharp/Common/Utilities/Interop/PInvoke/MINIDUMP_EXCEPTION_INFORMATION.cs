/*
 * Names the faulting thread and a pointer to its exception data for a crash dump, and the fields
 * must keep this order.
 */
using System;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    public struct MINIDUMP_EXCEPTION_INFORMATION
    {
        public int ThreadId;
        public IntPtr ExceptionPointers;
        /// <summary>
        /// A bool field marshals by default as a four-byte value.
        /// </summary>
        public bool ClientPointers;
    }
}
