/*
 * Declares the entry points of the native CaffeBridge library: last-error text and its source, log
 * suppression, CPU or GPU mode with device choice, and a device query. Every import shares the
 * library name, ANSI string marshaling and the cdecl convention, so changing one constant changes
 * all of them.
 */
using System.Runtime.InteropServices;

namespace CaffeManaged
{
    internal static class CaffeNative
    {
        /// <summary>
        /// Library name without an extension. The runtime's DllImport search adds the platform's
        /// usual file extension when it looks for the library.
        /// </summary>
        internal const string CaffeNativeDll = "CaffeBridge";
        internal const CharSet NativeChar = CharSet.Ansi;

        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeBridge_GetLastError", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        public static extern string GetLastError();

        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeBridge_GetLastErrorSource", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        public static extern string GetLastErrorSource();

        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeBridge_DisableLogs", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        public static extern void DisableLogs();

        /// <summary>
        /// U1 marshals the flag as one byte, like a native C++ bool. Without it, the default
        /// marshaling would send a four-byte Win32 BOOL.
        /// </summary>
        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeBridge_SetMode", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetMode([MarshalAs(UnmanagedType.U1)] bool isGpuMode);

        /// <summary>
        /// The flag is marshaled as one byte, as in SetMode. The two ints are passed through
        /// unchanged.
        /// </summary>
        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeBridge_SetModeAndDevice", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetModeAndDevice([MarshalAs(UnmanagedType.U1)] bool isGpuMode, int deviceId, int solverCount);

        [DllImport(CaffeNative.CaffeNativeDll, EntryPoint = "CaffeBridge_DeviceQuery", CharSet = CaffeNative.NativeChar, CallingConvention = CallingConvention.Cdecl)]
        public static extern void DeviceQuery();
    }
}
