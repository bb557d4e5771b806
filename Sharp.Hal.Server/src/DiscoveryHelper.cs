/*
 * Collects version information for firmware, boards, drivers, the BIOS and this process into
 * NodeVersion entries, and can turn that list into a name-to-version dictionary. GetVersionsList
 * calls each getter in a fixed order and appends one node per result, then GetEvoInterfaceInfo
 * appends four camera nodes. The list is cached in s_versions only when every entry came back
 * Valid. Several getters catch exceptions and report failure through their out Status, returning a
 * placeholder version such as 0.0.0.0. GetVersionsDictionary reads through the cache, so it
 * reflects the last successful refresh unless that refresh failed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using EvoInterfaceControl;
using Microsoft.Win32;
using Lantedor.Sharp.Hal.Io;
using Sharp.Logger.Client;
using CmuInterfaceControl;

namespace Lantedor.Sharp.Hal
{
    /// <summary>
    /// This class provides the information about the versions of several blocks of hardware, firmware and software.
    /// </summary>
    public class DiscoveryHelper
    {
        #region Private Member
        private const string LoggerSource = "Sharp HAL";
        /// <summary>
        /// The verbose source is used only for the start and end debug messages of a refresh in
        /// GetVersionsList.
        /// </summary>
        private const string LoggerVerboseSource = "Sharp HAL (Verbose)";

        /// <summary>
        /// List of versions
        /// </summary>
        private static List<NodeClass> s_versions;

        /// <summary>
        /// Flag
        /// If true s_versions is valid otherwise need to be refreshed
        /// </summary>
        private static bool s_versionsBufferValid;
        #endregion

        /// <summary>
        /// Gets a dictionary with all versions
        /// </summary>
        /// <param name="versionsDict">Versions dictionary</param>
        /// <returns>true if all versions found, otherwise false</returns>
        public static bool GetVersionsDictionary(out Dictionary<string, Version> versionsDict)
        {
            // res flips to false at the first node without a Valid Version, but the loop still
            // adds every node, so the dictionary holds one key per node.
            var res = true;
            versionsDict = new Dictionary<string, Version>();
            // Passing false reuses the cached list when the last refresh succeeded; otherwise a
            // full hardware query runs here.
            List<NodeClass> versions = GetVersionsList(false);
            foreach (var version in versions)
            {
                Version ver;
                // A null Value fails the is test, so a node whose status is Valid but which holds
                // no version still maps to null and clears res.
                if ((version.Value is Version) && (version.Status == Status.Valid))
                {
                    ver = (Version)version.Value; //always use this
                }
                else
                {
                    ver = null;
                    res = false;
                }
                // Dictionary.Add throws ArgumentException if two nodes share a Name, and nothing
                // here catches it.
                versionsDict.Add(key: version.Name, value: ver);
            }
            return res;
        }


        /// <summary>
        /// Gets a list of version information
        /// </summary>
        /// <param name="resetBuffer">Reset internal buffer if needed</param>
        /// <returns>List of version information</returns>
        public static List<NodeClass> GetVersionsList(bool resetBuffer)
        {
            Status status;
            // A refresh builds a new list, so a previously cached list is not appended to.
            var nodes = new List<NodeClass>();
            NodeClass node;
            Version ver;

            //Get who requested this funcion for log stuff
            var frame = new StackFrame(1);
            // Frame 1 is the immediate caller of this method; its method name and declaring class
            // appear only in the debug messages.
            MethodBase callerName = frame.GetMethod();
            Type callerClass = callerName.DeclaringType;
            string callerFunct = callerName.Name;

            // Return a cached version information
            if (s_versionsBufferValid && !resetBuffer)
            {
                // The cached path hands out the same List instance held in s_versions, so any
                // change a caller makes to it shows up in later cached results.
                nodes = s_versions;
            }
            else
            {
                // wasSuccess is ANDed with every getter's status, so one non-Valid entry keeps the
                // whole list from being cached.
                var wasSuccess = true;
                Log.LogDebug(LoggerVerboseSource, $"[GetVersionsList] Start GetVersions. Requested by: {callerFunct}, class: {callerClass}");

                // Query the FPGA version
                ver = GetFpgaFirmwareVersion(out status);
                // Each block queries one version, tags it with interface, source and info kind,
                // and appends it, so a fresh list holds eleven nodes in this order before
                // GetEvoInterfaceInfo adds its four.
                node = new NodeVersion(Interface.FpgaMon, Source.Fpga, Info.FirmVersion, ver, status);
                nodes.Add(node);
                // Once wasSuccess is false it stays false, but the later getters still run, so the
                // list is complete even when it will not be cached.
                wasSuccess = wasSuccess && (status == Status.Valid);

                // Query the FPGA PCB version
                ver = GetFpgaPcbVersion(out status);
                node = new NodeVersion(Interface.FpgaMon, Source.Fpga, Info.PcbVersion, ver, status);
                nodes.Add(node);
                wasSuccess = wasSuccess && (status == Status.Valid);

                // Query the CMU firmware version
                ver = GetCmuFirmwareVersion(out status);
                node = new NodeVersion(Interface.Cmui, Source.Cmu, Info.FirmVersion, ver, status);
                nodes.Add(node);
                wasSuccess = wasSuccess && (status == Status.Valid);

                // Get PMU firmware version
                ver = GetPmuFirmwareVersion(out status);
                // The PMU node is tagged RunningFirmVersion, which matches the running-image
                // fields read by GetPmuFirmwareVersion.
                node = new NodeVersion(Interface.Cmui, Source.Pmu, Info.RunningFirmVersion, ver, status);
                nodes.Add(node);
                wasSuccess = wasSuccess && (status == Status.Valid);

                // Query the Version of this process
                ver = GetSharpHalVersion(out status);
                node = new NodeVersion(Interface.Hal, Source.Hal, Info.FirmVersion, ver, status);
                nodes.Add(node);
                wasSuccess = wasSuccess && (status == Status.Valid);

                // Query the Cpu (Server/Minnow) Model Type
                ver = GetCpuProdIdVersion(out status);
                // The CPU product id is stored as a PCB version under the Cmui interface.
                node = new NodeVersion(Interface.Cmui, Source.Cpu, Info.PcbVersion, ver, status);
                nodes.Add(node);
                wasSuccess = wasSuccess && (status == Status.Valid);

                // Query the QuaneVik Driver Version
                ver = GetQuaneVikDriverVersion(out status);
                node = new NodeVersion(Interface.System, Source.QuaneVikDrvr, Info.FirmVersion, ver, status);
                nodes.Add(node);
                wasSuccess = wasSuccess && (status == Status.Valid);

                // Query the EvoCpmu Driver Version
                ver = GetEvoCpmuDriverVersion(out status);
                node = new NodeVersion(Interface.System, Source.CmuDrvr, Info.FirmVersion, ver, status);
                nodes.Add(node);
                wasSuccess = wasSuccess && (status == Status.Valid);

                // Query the FpgaFlash Driver Version
                ver = GetFpgaFlashDriverVersion(out status);
                node = new NodeVersion(Interface.System, Source.FpgaFlashDrvr, Info.FirmVersion, ver, status);
                nodes.Add(node);
                wasSuccess = wasSuccess && (status == Status.Valid);

                // Query the Bios Version
                ver = GetBiosVersion(out status);
                node = new NodeVersion(Interface.System, Source.Bios, Info.FirmVersion, ver, status);
                nodes.Add(node);
                wasSuccess = wasSuccess && (status == Status.Valid);

                // Query the Win PCap Version
                ver = GetWinPCapDriverVersion(out status);
                node = new NodeVersion(Interface.System, Source.WinPCap, Info.FirmVersion, ver, status);
                nodes.Add(node);
                wasSuccess = wasSuccess && (status == Status.Valid);

                // Query the EvoInterface information
                wasSuccess &= GetEvoInterfaceInfo(ref nodes);

                // Only a fully successful refresh replaces s_versions; a failed one leaves the
                // older list in place but marks it invalid below.
                if (wasSuccess)
                {
                    s_versions = nodes;
                }

                // Clearing the flag on failure makes the next call query the hardware again, even
                // when resetBuffer is false.
                s_versionsBufferValid = wasSuccess;

                Log.LogDebug(LoggerVerboseSource, $"[GetVersionsList] GetVersions completed. Requested by: {callerFunct}, class: {callerClass}");

            }
            // After a failed refresh the caller still gets the freshly built list, with its
            // non-Valid entries.
            return nodes;
        }
        #region Public
        /// <summary>
        /// Retrieve the PCB version of the FPGA module
        /// </summary>
        /// <param name="status">Access status if the function completes</param>
        /// <returns>PCB version, i.e. "1.1", or "NRS"</returns>
        public static Version GetFpgaPcbVersion(out Status status)
        {
            const Status stat = Status.Valid;
            var vers = Version.Parse("0.0.0.0");
            status = Status.NotResponsive;

            try
            {
                vers = NodeVersion.ParseVersion(FpgaMonitoring.GetFpgaPcbVersion(false), stat, out status);
            }
            catch (Exception)
            {
                status = Status.NotResponsive;
            }

            return vers;
        }
        #endregion

        #region Private
        /// <summary>
        /// Retrieve the firmware version of the FPGA module 
        /// </summary>
        /// <param name="status">Access status if the function completes </param>
        /// <returns>Firmware version</returns>
        private static Version GetFpgaFirmwareVersion(out Status status)
        {
            const Status stat = Status.Valid;
            var vers = Version.Parse("0.0.0.0");
            status = Status.NotResponsive;

            try
            {
                // Same pattern as GetFpgaPcbVersion, but it reads the FPGA firmware version.
                vers = vers = NodeVersion.ParseVersion(FpgaMonitoring.GetFpgaVersion(false), stat, out status);
            }
            catch (Exception)
            {
                status = Status.NotResponsive;
            }

            return vers;
        }


        /// <summary>
        /// Retrieve the firmware version of the CMU (controller part of PMU) module
        /// </summary>
        /// <param name="status">Access status if the function completes</param>
        /// <returns>Firmware version</returns>
        private static Version GetCmuFirmwareVersion(out Status status)
        {
            const Status stat = Status.Valid;
            var vers = Version.Parse("0.0.0.0");
            status = Status.NotResponsive;

            try
            {
                // A new FirmwareController is created on each call and asked for the Cmu target's
                // version.
                var cmuFwCtl = new FirmwareController();
                vers = NodeVersion.ParseVersion(cmuFwCtl.GetVersion(McuTarget.Cmu), stat, out status);
            }
            catch (Exception)
            {
                status = Status.NotResponsive;
            }

            return vers;
        }

        /// <summary>
        /// Builds the version from the running-image fields, with Unstable as the fourth component;
        /// if the controller throws, the fields come from a default-constructed PmuFirmwareVersion
        /// and status is NotResponsive.
        /// </summary>
        public static Version GetPmuFirmwareVersion(out Status status)
        {
            PmuFirmwareVersion pmuFwVersion;
            Version ver;
            try
            {
                PmuFirmwareController pmuCtl = new PmuFirmwareController();
                pmuFwVersion = pmuCtl.GetVersion();
                status = Status.Valid;
            }
            catch (Exception)
            {
                //signal error
                pmuFwVersion = new PmuFirmwareVersion();
                // The Version constructor runs after the catch, outside the try, so a negative
                // field from either path throws ArgumentOutOfRangeException out of this method.
                status = Status.NotResponsive;
            }

            // Store the information in a container class
            ver = new Version(
                pmuFwVersion.MajorRunning,
                pmuFwVersion.MinorRunning,
                pmuFwVersion.BuildRunning,
                pmuFwVersion.Unstable);

            return ver;
        }

        /// <summary>
        /// Appends three PMU nodes under Evoi: running firmware, factory firmware and boot version,
        /// all sharing one status. Both controllers must answer for it to return true; if either
        /// throws, both versions fall back to default-constructed objects, status becomes
        /// NotResponsive, and the three nodes are still added.
        /// </summary>
        private static bool GetPmuFirmwareVersion(ref List<NodeClass> nodes)
        {

            bool wasSuccess = false;
            PmuFirmwareVersion pmuFwVersion;
            PmuFirmwareBootVersion pmuFwBootVersion;
            Status status;
            NodeClass node;
            Version ver;
            try
            {
                //get Pmu version info
                PmuFirmwareController pmuCtl = new PmuFirmwareController();
                pmuFwVersion = pmuCtl.GetVersion();

                //get PmuBoot version info
                PmuFirmwareBootController pmuBootCtl = new PmuFirmwareBootController();
                // The boot query runs only after the running version is read, and one catch covers
                // both, so a failure in either sends both to the fallback.
                pmuFwBootVersion = pmuBootCtl.GetVersion();

                status = Status.Valid;
                wasSuccess = true;
            }
            catch (Exception)
            {
                //signal error
                pmuFwVersion = new PmuFirmwareVersion();
                pmuFwBootVersion = new PmuFirmwareBootVersion();
                status = Status.NotResponsive;
            }

            // Store the information in a container class
            ver = new Version(
                pmuFwVersion.MajorRunning,
                pmuFwVersion.MinorRunning,
                pmuFwVersion.BuildRunning);
            node = new NodeVersion(Interface.Evoi, Source.Pmu, Info.RunningFirmVersion, ver, status);
            nodes.Add(node);

            // Factory and boot versions have only major and minor parts, so the Build and Revision
            // of these Version objects are -1.
            ver = new Version(
                pmuFwBootVersion.MajorFactory,
                pmuFwBootVersion.MinorFactory);
            node = new NodeVersion(Interface.Evoi, Source.Pmu, Info.FactFirmVersion, ver, status);
            nodes.Add(node);

            ver = new Version(
                pmuFwBootVersion.MajorBoot,
                pmuFwBootVersion.MinorBoot);
            node = new NodeVersion(Interface.Evoi, Source.Pmu, Info.BootVersion, ver, status);
            nodes.Add(node);

            return wasSuccess;
        }

        /// <summary>
        /// Retrieve the version of the Sharp HAL module.
        /// </summary>
        /// <returns></returns>
        private static Version GetSharpHalVersion(out Status status)
        {
            // The version comes from the executing assembly's file version resource, not from its
            // assembly version.
            var fullPath = Assembly.GetExecutingAssembly().Location;
            var fileVersionInfo = FileVersionInfo.GetVersionInfo(fullPath);
            // If FileVersion is missing or cannot be parsed, TryParse leaves version null, yet
            // status is still reported as Valid.
            Version.TryParse(fileVersionInfo.FileVersion, out var version);

            status = Status.Valid;
            return version;
        }

        /// <summary>
        /// Retrieve the PCB version of the server board (CMU module) .
        /// </summary>
        /// <returns></returns>
        private static Version GetCpuProdIdVersion(out Status status)
        {
            const Status stat = Status.Valid;
            var vers = Version.Parse("0.0.0.0");
            status = Status.NotResponsive;

            try
            {
                var cpuPcbCtl = new FirmwareController();
                vers = NodeVersion.ParseVersion(cpuPcbCtl.GetCpuPcbVersion(), stat, out status);
            }
            catch (Exception)
            {
                status = Status.NotResponsive;
            }

            return vers;
        }

        /// <summary>
        /// Retrieve the EvoInterface information
        /// </summary>
        /// <param name="nodes"></param>
        /// <returns></returns>
        private static bool GetEvoInterfaceInfo(ref List<NodeClass> nodes)
        {
            EvoInterfaceInfoClass pbcInfo;
            // res is a result code handled by the switch below; pbcInfo is read afterwards in
            // every branch, including the failure ones, to build the four nodes.
            var res = EvoInterfaceInfo.GetEvoInterfaceInfo(out pbcInfo);

            var wasSuccess = true;
            Status statusPbcLpr;
            Status statusCmosLpr;
            Status statusCmosCtx;

            Status fpgaPcbStatus;
            Version fpgaPcbVersion = GetFpgaPcbVersion(out fpgaPcbStatus);
            if (fpgaPcbVersion == Version.Parse("3.7"))
            {
                pbcInfo.WrongLprConnected = false;
                pbcInfo.WrongCtxConnected = false;
            }

            switch (res)
            {
                // For code 1, the PCB status needs valid PCB info, camera power on and neither
                // wrong-camera flag set; each CMOS status needs its own valid info and its own
                // camera not flagged wrong.
                case 1:
                    statusPbcLpr = (pbcInfo.PcbInfoIsValid && pbcInfo.CamsPowerOn && !pbcInfo.WrongCtxConnected && !pbcInfo.WrongLprConnected) ? Status.Valid : Status.NotValid;
                    statusCmosLpr = (pbcInfo.LprCmosInfoIsValid && !pbcInfo.WrongLprConnected) ? Status.Valid : Status.NotValid;
                    statusCmosCtx = (pbcInfo.CtxCmosInfoIsValid && !pbcInfo.WrongCtxConnected) ? Status.Valid : Status.NotValid;
                    wasSuccess = true;
                    break;

                // Code -1 is logged as a version mismatch between provider and client, and all
                // three statuses become NotValid.
                case -1:
                    Log.LogInformation(LoggerSource, $"Failed to execute GetEvoInterfaceInfo: InfoProvider (V{pbcInfo.WmiInfoVersion}) and InfoClient(V{"1.0.0"}) versions do not match");
                    statusPbcLpr = Status.NotValid;
                    statusCmosLpr = Status.NotValid;
                    statusCmosCtx = Status.NotValid;
                    wasSuccess = false;
                    break;

                // Code -2, meaning the provider has not published yet, is the only case that
                // yields NotKnown.
                case -2:
                    Log.LogInformation(LoggerSource, "Failed to execute GetEvoInterfaceInfo: InfoProvider did not publish yet");
                    statusPbcLpr = Status.NotKnown;
                    statusCmosLpr = Status.NotKnown;
                    statusCmosCtx = Status.NotKnown;
                    wasSuccess = false;
                    break;

                // Code -3 and any unlisted code give NotValid for all three statuses and write no
                // log entry.
                case -3:
                    statusPbcLpr = Status.NotValid;
                    statusCmosLpr = Status.NotValid;
                    statusCmosCtx = Status.NotValid;
                    wasSuccess = false;
                    break;

                default:
                    //shouldn't be here
                    statusPbcLpr = Status.NotValid;
                    statusCmosLpr = Status.NotValid;
                    statusCmosCtx = Status.NotValid;
                    wasSuccess = false;
                    break;
            }

            // Store the information in a container class
            Status status;
            // ParseVersion gets the computed status as the one to report; its out status is
            // discarded, and the node takes the computed status directly.
            Version ver = NodeVersion.ParseVersion(pbcInfo.LprPcbVersion, statusPbcLpr, out status);
            NodeClass node = new NodeVersion(Interface.Evoi, Source.LprCam, Info.PcbVersion, ver, statusPbcLpr);
            nodes.Add(node);

            ver = NodeVersion.ParseVersion(pbcInfo.CtxPcbVersion, statusPbcLpr, out status);
            // The CTX PCB node reuses the LPR PCB status unless the CTX CMOS status is NotKnown.
            // For code -2 this node therefore shows NotValid, while the other three nodes show
            // NotKnown.
            node = new NodeVersion(Interface.Evoi, Source.CtxCam, Info.PcbVersion, ver, statusCmosCtx != Status.NotKnown ? statusPbcLpr : Status.NotValid);
            nodes.Add(node);

            ver = NodeVersion.ParseVersion(pbcInfo.LprCmosVersion, statusCmosLpr, out status);
            node = new NodeVersion(Interface.Evoi, Source.LprCam, Info.CmosVersion, ver, statusCmosLpr);
            nodes.Add(node);

            ver = NodeVersion.ParseVersion(pbcInfo.CtxCmosVersion, statusCmosCtx, out status);
            node = new NodeVersion(Interface.Evoi, Source.CtxCam, Info.CmosVersion, ver, statusCmosCtx);
            nodes.Add(node);


            return wasSuccess;
        }

        /// <summary>
        /// Retrieve the version of the QuaneVik driver
        /// </summary>
        /// <returns></returns>
        private static Version GetQuaneVikDriverVersion(out Status status)
        {
            var version = Version.Parse("0.0.0.0");
            status = Status.NotResponsive;
            List<WmiClient.DriverInfoClass> driverList;
            // The pattern is matched against DeviceID with % as a wildcard, and a return of 1 is
            // taken as a successful query.
            if (WmiClient.WmiQueryDrivers("DeviceID", @"PCI\\VEN_10EE&DEV_7011%", out driverList) == 1)
            {
                const Status stat = Status.Valid;
                // Only the first matching driver entry is used.
                var drv = driverList.FirstOrDefault();
                if (drv?.Ver != null)
                {
                    version = NodeVersion.ParseVersion(drv.Ver, stat, out status);
                }
            }
            else
            {
                status = Status.NotResponsive;
                version = Version.Parse("0.0.0.0");
            }

            return version;
        }

        /// <summary>
        /// Retrieve the version of the EvoCpmu driver
        /// </summary>
        /// <returns></returns>
        private static Version GetEvoCpmuDriverVersion(out Status status)
        {
            // This starts from new Version(), which is 0.0, so a successful query without a usable
            // Ver returns 0.0 with NotResponsive, while a failed query returns 0.0.0.0.
            var version = new Version();
            status = Status.NotResponsive;
            List<WmiClient.DriverInfoClass> driverList;
            if (WmiClient.WmiQueryDrivers("DeviceID", @"ACPI\\04839003%", out driverList) == 1)
            {
                const Status stat = Status.Valid;
                var drv = driverList.FirstOrDefault();
                if (drv?.Ver != null)
                {
                    version = NodeVersion.ParseVersion(drv.Ver, stat, out status);
                }
            }
            else
            {
                status = Status.NotResponsive;
                version = Version.Parse("0.0.0.0");
            }

            return version;
        }

        /// <summary>
        /// Retrieve the version of the FpgaFlash driver
        /// </summary>
        /// <returns></returns>
        private static Version GetFpgaFlashDriverVersion(out Status status)
        {
            // As in GetEvoCpmuDriverVersion, a successful query with no usable Ver gives 0.0 and
            // NotResponsive, and a failed query gives 0.0.0.0.
            var version = new Version();
            status = Status.NotResponsive;
            List<WmiClient.DriverInfoClass> driverList;
            if (WmiClient.WmiQueryDrivers("DeviceID", @"ACPI\\04839002%", out driverList) == 1)
            {
                const Status stat = Status.Valid;
                var drv = driverList.FirstOrDefault();
                if (drv?.Ver != null)
                {
                    version = NodeVersion.ParseVersion(drv.Ver, stat, out status);
                }
            }
            else
            {
                //non found
                status = Status.NotResponsive;
                version = Version.Parse("0.0.0.0");
            }

            return version;
        }

        /// <summary>
        /// Retrieve the Bios version
        /// </summary>
        /// <returns></returns>
        private static Version GetBiosVersion(out Status status)
        {
            Version version;
            WmiClient.DriverInfoClass bios;
            // There is no try block here, so an exception from the WMI query or from ParseVersion
            // propagates to GetVersionsList.
            if (WmiClient.WmiQueryBiosInfo(out bios) == 1)
            {
                const Status stat = Status.Valid;
                version = NodeVersion.ParseVersion(bios.Ver, stat, out status);
            }
            else
            {
                // bios not found
                status = Status.NotResponsive;
                version = Version.Parse("0.0.0.0");
            }
            return version;
        }

        /// <summary>
        /// Retrieve the WinPCap version
        /// </summary>
        /// <returns></returns>
        private static Version GetWinPCapDriverVersion(out Status status)
        {
            Version version;
            try
            {
                string imagePath;
                try
                {
                    // Windows 10+ registry
                    imagePath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\npf", "ImagePath", "");
                }
                catch (Exception)
                {
                    imagePath = "";
                }

                // Registry.GetValue returns null when the key is absent, and Path.Combine then
                // throws into the outer catch; when ImagePath is rooted, Path.Combine returns it
                // unchanged instead of joining it to the Windows folder.
                var fullPath = Path.Combine(@"C:\Windows\", imagePath) ?? "";

                var fileVersionInfo = FileVersionInfo.GetVersionInfo(fullPath);
                version = Version.Parse(fileVersionInfo.FileVersion);

                status = Status.Valid;
            }
            catch
            {
                status = Status.NotResponsive;
                version = Version.Parse("0.0.0.0");
            }

            return version;
        }
        #endregion
    }
}
