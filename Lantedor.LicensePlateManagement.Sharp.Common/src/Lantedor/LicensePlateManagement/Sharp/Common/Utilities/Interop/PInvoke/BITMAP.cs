/*
 * Managed shape of a GDI bitmap description: type, dimensions, bytes per row, planes, bits per
 * pixel and a pointer to the pixel bits.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAP
    {
        public int bmType;
        public int bmWidth;
        public int bmHeight;
        public int bmWidthBytes;
        public Int16 bmPlanes;
        public Int16 bmBitsPixel;
        public IntPtr bmBits;
    }
}
