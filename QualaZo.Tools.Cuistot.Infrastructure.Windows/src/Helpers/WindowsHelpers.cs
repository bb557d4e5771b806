/*
 * Changes the computer name and reads or toggles a disk's write cache through native Windows
 * calls. Both write-cache methods go through GetDiskCacheInformation. That method validates the
 * device path, opens the device with CreateFile, reads the cache settings with DeviceIoControl and
 * hands back the open handle. Each caller closes that handle in a finally block, so it is released
 * even when the query or update throws.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Interops;
using Microsoft.Win32;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Helpers
{
    public class WindowsHelpers
    {
        /// <summary>
        /// Matches any single forbidden character, so one such character anywhere in the name
        /// rejects it. The set matches the list in ComputerRenameFull's error message.
        /// </summary>
        private static readonly Regex ComputerNameCharRule = new Regex(@"[""\/\\\[\]:|<>+=;,? ]", RegexOptions.Compiled);

        /// <summary>
        /// The whole path must look like \\.\C:, with exactly one uppercase drive letter and
        /// nothing after the colon. No case-insensitive option is set, so \\.\c: is rejected.
        /// </summary>
        private static readonly Regex DriveNameCharRule = new Regex(@"^\\\\.\\[A-Z]:$", RegexOptions.Compiled);

        /// <summary>
        /// Standard Win32 access, sharing and creation flags passed to CreateFile in
        /// GetDiskCacheInformation.
        /// </summary>
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint FILE_SHARE_READ = 0x00000001;
        private const uint FILE_SHARE_WRITE = 0x00000002;
        private const uint OPEN_EXISTING = 3;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;

        /// <summary>
        /// Control codes for reading and writing a disk's DISK_CACHE_INFORMATION through
        /// DeviceIoControl.
        /// </summary>
        private const uint IOCTL_DISK_GET_CACHE_INFORMATION = 0x000740d4;
        private const uint IOCTL_DISK_SET_CACHE_INFORMATION = 0x0007c0d8;
        /// <summary>
        /// Win32 error reported when a device cannot give cache settings; GetDiskCacheInformation
        /// turns it into cache disabled instead of an exception.
        /// </summary>
        private const int ERROR_NOT_SUPPORTED = 50;


        /// <summary>
        /// Validates the name, then sets the physical DNS host name. It returns the native call's
        /// success flag rather than throwing on failure.
        /// </summary>
        public static bool ComputerRenameFull(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Computer name must not be null, empty or be a whitespace.", nameof(name));
            }

            if (ComputerNameCharRule.IsMatch(name))
            {
                throw new ArgumentException(
                    @"Computer name must not contain any of the following characters '""', '/', '\', '[', ']', ':', '|', '<', '>', '+', '=', ';', ',', '?', ' '.", nameof(name));
            }

            return Interops.Interops.SetComputerNameEx(Interops.Interops.ComputerNameFormat.ComputerNamePhysicalDnsHostname, name);
        }

        /// <summary>
        /// Toggles the cache flag on the device. Just specify the drive path, the volume will be
        /// determined.
        /// </summary>
        /// <exception cref="ArgumentException">Thrown when the drive path is null, empty or not of the proper format.</exception>
        /// <param name="drivePath">Path to disk device, i.e. \\.\C:</param>
        public static unsafe void SetWriteCache(string drivePath, bool enabled)
        {
            var hDevice = IntPtr.Zero;

            try
            {
                // This both validates the path and opens the device. Because hDevice is an out
                // parameter, it already holds the handle if a later step throws, so the finally
                // block still closes it.
                var cacheInfo = GetDiskCacheInformation(out hDevice, drivePath);

                // DeviceIoControl needs the input size to match the marshaled layout of the
                // struct.
                var cachesize = (uint)Marshal.SizeOf(cacheInfo);

                // Only the write-cache flag changes; every other field is sent back exactly as
                // GetDiskCacheInformation returned it.
                cacheInfo.WriteCacheEnabled = enabled ? (byte)1 : (byte)0;

                uint bytesReturned;
                // The struct is passed by address as input, with no output buffer; the unsafe
                // context is what allows taking these addresses.
                if (!Interops.Interops.DeviceIoControl(hDevice, IOCTL_DISK_SET_CACHE_INFORMATION, &cacheInfo, cachesize, null, 0, &bytesReturned, 0))
                {
                    throw new Exception("Set cache info: " + Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                // Close device handle
                if (hDevice != IntPtr.Zero)
                {
                    Interops.Interops.CloseHandle(hDevice);
                }
            }
        }

        /// <summary>
        /// Checks if the cache flag is enabled on the device. Just specify the drive path, the volume
        /// will be determined.
        /// </summary>
        /// <exception cref="ArgumentException">Thrown when the drive path is null, empty or not of the proper format.</exception>
        /// <param name="drivePath">Path to disk device, i.e. \\.\C:</param>
        public static bool IsWriteCacheEnabled(string drivePath)
        {
            var hDevice = IntPtr.Zero;

            try
            {
                // A device that reports ERROR_NOT_SUPPORTED yields a zeroed struct, so it is
                // reported as write cache disabled.
                return GetDiskCacheInformation(out hDevice, drivePath).WriteCacheEnabled != 0;
            }
            finally
            {
                // Close device handle
                if (hDevice != IntPtr.Zero)
                {
                    Interops.Interops.CloseHandle(hDevice);
                }
            }
        }

        /// <summary>
        /// The path must match DriveNameCharRule. On return, and also when it throws after
        /// CreateFile, hDevice belongs to the caller, who must close it.
        /// </summary>
        private static unsafe Interops.Interops.DISK_CACHE_INFORMATION GetDiskCacheInformation(out IntPtr hDevice, string drivePath)
        {
            if (string.IsNullOrWhiteSpace(drivePath))
            {
                throw new ArgumentException("DrivePath must not be null, empty or be a whitespace.", nameof(drivePath));
            }

            if (!DriveNameCharRule.IsMatch(drivePath))
            {
                throw new ArgumentException(@"DrivePath must be of the format '\\.\C:'.", nameof(drivePath));
            }

            // Both share flags let other processes keep reading and writing the volume while this
            // handle is open.
            hDevice = Interops.Interops.CreateFile(drivePath,
                GENERIC_READ | GENERIC_WRITE,
                FILE_SHARE_READ | FILE_SHARE_WRITE,
                0,
                OPEN_EXISTING,
                FILE_ATTRIBUTE_NORMAL,
                0);

            // Ensure we have a proper return handle.
            if (hDevice.ToInt64() <= 0)
            {
                // A failed CreateFile returns INVALID_HANDLE_VALUE, which is -1, so the <= 0 test
                // catches it as well as a zero handle.
                throw new Exception("Create file: " + Marshal.GetLastWin32Error());
            }

            // default zeroes every field before the driver fills the struct.
            var cacheInfo = default(Interops.Interops.DISK_CACHE_INFORMATION);
            var cachesize = (uint)Marshal.SizeOf(cacheInfo);

            // Get the current value.
            uint bytesReturned;
            if (!Interops.Interops.DeviceIoControl(hDevice, IOCTL_DISK_GET_CACHE_INFORMATION, null, 0, &cacheInfo, cachesize,
                &bytesReturned, 0))
            {
                var lastErr = Marshal.GetLastWin32Error();

                // The handle stays open on this path; the caller's finally block still closes it.
                if (lastErr == ERROR_NOT_SUPPORTED)
                {
                    return new Interops.Interops.DISK_CACHE_INFORMATION
                    {
                        WriteCacheEnabled = 0
                    };
                }

                // Any other native error is raised with its numeric code in the message.
                throw new Exception("Get cache info: " + lastErr);
            }

            return cacheInfo;
        }
    }
}
