/*
 * Interop types for the GDI background mode, window creation parameters and DLL version queries.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    public enum BackgroundMode : int
    {
        TRANSPARENT = 1,
        OPAQUE = 2,
    }

    /// <summary>
    /// Required for creating the Form.
    /// </summary>
    public struct CREATESTRUCT
    {
        /// <summary>
        /// The fields follow the native creation-structure order, including cy before cx and y
        /// before x; reordering them would misplace every later field when marshalled.
        /// </summary>
        private IntPtr lpCreateParams;
        private IntPtr hInstance;
        private IntPtr hMenu;
        private IntPtr hwndParent;
        private int cy;
        private int cx;
        private int y;
        private int x;
        private int style;
        private string lpszName;
        private string lpszClass;
        private uint dwExStyle;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DLLVERSIONINFO
    {
        /// <summary>
        /// The native version query expects cbSize to hold the structure size, which is 20 bytes
        /// for these five ints.
        /// </summary>
        public int cbSize;
        public int dwMajorVersion;
        public int dwMinorVersion;
        public int dwBuildNumber;
        public int dwPlatformID;
    }
}
