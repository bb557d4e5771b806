/*
 * Holds a count and a pointer to an array of extra dump streams, and UserStreamCount must match
 * that array's length.
 */
using System;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    public struct MINIDUMP_USER_STREAM_INFORMATION
    {
        public uint   UserStreamCount;
        public IntPtr UserStreamArray;
    }
}
