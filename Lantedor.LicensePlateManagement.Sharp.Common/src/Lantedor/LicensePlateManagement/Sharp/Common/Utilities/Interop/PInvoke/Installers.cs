/*
 * Codes for Win32 device installation: InstallFlag bits for driver installation calls, and
 * InstallationFunction codes that each name one installer step, such as removing or registering a
 * device.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    /// <summary>
    /// Flags for the install method.
    /// </summary>
    [Flags]
    public enum InstallFlag : int
    {
        FORCE = 0x00000001,
        READONLY = 0x00000002,
        NONINTERACTIVE = 0x00000004,
        /// <summary>
        /// BITS is 7, the OR of FORCE 1, READONLY 2 and NONINTERACTIVE 4, so masking a value with
        /// it keeps only the defined flags, and a result of 0 means none was set.
        /// </summary>
        BITS = 0x00000007,
    }

    /// <summary>
    /// Devices installation function.
    /// </summary>
    public enum InstallationFunction : int
    {
        /// <summary>
        /// Remove the device specified by DeviceInfoData from the system.
        /// </summary>
        REMOVE = 0x00000005,

        /// <summary>
        /// Tunnel a device setup class or device interface class installer to determine whether the class allows installation, before any actual installation by SetupDiInstallDevice.
        /// </summary>
        ALLOW_INSTALL = 0x00000018,

        /// <summary>
        /// Register a newly installed device and assign its properties in preparation for calling SetupDiInstallDevice.
        /// </summary>
        REGISTERDEVICE = 0x00000019,

        /// <summary>
        /// Preselect a PnP device for a device setup class or device interface class.
        /// </summary>
        NEWDEVICEWIZARD_PRESELECT = 0x0000001a
    }
}
