/*
 * Builds the list of health checks for the device's hardware and software monitor nodes, and runs
 * them against a snapshot of node readings. The constructor reads the sensor types from the
 * hardware configuration and fills two lists: NodeLimits for value and status alarms, and
 * NodeVersions for minimum firmware and driver versions. CheckEngine and CheckVersions go through
 * their list, keep a fail counter for each limit between calls, set LED-category flags, and pick
 * one fail action through GetFailActionHigestPriority and GetHigherPriorityAction. CheckEngine can
 * remove some limits for good, so later calls see a shorter NodeLimits list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;

namespace Lantedor.Sharp.Hal
{
    /// <summary>
    /// Keeps its state between calls: the fail counters live in the limit objects inside NodeLimits
    /// and NodeVersions, so one instance should serve repeated checks of the same device.
    /// </summary>
    public class CheckEngineHelper
    {
        private const string LoggerSource = "Sharp HAL";
        /// <summary>
        /// Used for debug messages about lookups that found no match, so they can be kept apart
        /// from the main log source.
        /// </summary>
        private const string LoggerVerboseSource = LoggerSource + " (Verbose)";

        /// <summary>
        /// Both sensor types come from the hardware configuration, or fall back to XS when it
        /// cannot be loaded. Only ContextSensorType changes which checks are built.
        /// </summary>
        public Lantedor.LicensePlateManagement.PlateReader.Configuration.SensorType LprSensorType;
        public Lantedor.LicensePlateManagement.PlateReader.Configuration.SensorType ContextSensorType;

        /// <summary>
        /// Order matters. Limits are matched by LimitName with FindIndex, which returns the first
        /// match, so each LimitName must be unique in this list. Entries that share a NodeName,
        /// such as the three CPU temperature tiers, each keep their own counter.
        /// </summary>
        public List<NodeLimitClass> NodeLimits { get; private set; }
        /// <summary>
        /// Version checks are kept apart from NodeLimits and only run through CheckVersions.
        /// </summary>
        public List<NodeLimitClass> NodeVersions { get; private set; }

        public CheckEngineHelper()
        {

            try
            {
                // Any exception while loading, not only a missing file, sends control to the catch
                // block and its defaults.
                var hardwareconfiguration = Lantedor.LicensePlateManagement.PlateReader.Configuration.HardwareConfiguration.Load(new Lantedor.LicensePlateManagement.PlateReader.Configuration.IO.FileSystem());
                LprSensorType = hardwareconfiguration.LprSensorType;
                ContextSensorType = hardwareconfiguration.ContextSensorType;
                Log.LogInformation(LoggerSource, "Read configuration Hardware.config file. Using LprSensor: " + LprSensorType +
                    " and CtxSensor: " + ContextSensorType);

            }
            catch (Exception)
            {
                // With XS as the context sensor type, the condition near the end of the
                // constructor holds and the context-camera checks are added as well.
                LprSensorType = Lantedor.LicensePlateManagement.PlateReader.Configuration.SensorType.XS;
                ContextSensorType = Lantedor.LicensePlateManagement.PlateReader.Configuration.SensorType.XS;
                //no hardware configuration file, use default values
                Log.LogWarning(LoggerSource, "Could not find Hardware.config file. Using LprSensor: " + LprSensorType +
                    " and CtxSensor: " + ContextSensorType);
            }
            // Each NodeValueLimit takes a limit name, the node it watches, two numeric bounds (the
            // larger first), a log level, a count, the LED mode, the fail action and a final
            // integer. The three CPU die-temperature entries share one node with bounds 106, 103
            // and 95. Their actions go from Shutdown10Min to ShutdownPlatereader10Min to NoAction.
            NodeLimits = new List<NodeLimitClass>();
            NodeLimits.Add(new NodeValueLimit("CPU juction temperature Shutdown", "System_Cpu_DieTemp", 106, -55, LogLevel.Error, 2, LedMode.OvertempFail, FailAction.Shutdown10Min, 0));
            NodeLimits.Add(new NodeValueLimit("CPU juction temperature Alarm", "System_Cpu_DieTemp", 103, -53, LogLevel.Error, 2, LedMode.OvertempFail, FailAction.ShutdownPlatereader10Min, 0));
            NodeLimits.Add(new NodeValueLimit("CPU juction temperature Warning", "System_Cpu_DieTemp", 95, -50, LogLevel.Warning, 1, LedMode.NonCriticalFail, FailAction.NoAction, 0));
            // NodeStatusAlarm entries take a boolean in place of the two bounds. The other
            // arguments are in the same order as for NodeValueLimit.
            NodeLimits.Add(new NodeStatusAlarm("Communication with CPU Failure", "System_Cpu_CommFail", false, LogLevel.Warning, 3, LedMode.None, FailAction.NoAction, 0));
            NodeLimits.Add(new NodeStatusAlarm("Ethernet Controller Error", "System_Eth_LinkDown", false, LogLevel.Warning, 3, LedMode.NonCriticalFail, FailAction.RecoverNetwork, 1));
            // The counter is bumped on the last added entry, so this line must stay directly after
            // the Ethernet link-down entry.
            NodeLimits[NodeLimits.Count - 1].IncrementFailCount();//if ethernet controller error, wait 3 checks before fix it
            NodeLimits.Add(new NodeStatusAlarm("Ethernet Controller Not Present", "System_Eth_CommFail", false, LogLevel.Error, 2, LedMode.HardwareFail, FailAction.RetryRestart, 0));

            NodeLimits.Add(new NodeValueLimit("Internal ambient temperature Shutdown", "Cmui_Cmu_BoardTemp", 92.8, -55, LogLevel.Error, 2, LedMode.OvertempFail, FailAction.Shutdown10Min, 0));
            NodeLimits.Add(new NodeValueLimit("Internal ambient temperature Alarm", "Cmui_Cmu_BoardTemp", 88.8, -53, LogLevel.Error, 2, LedMode.OvertempFail, FailAction.ShutdownPlatereader10Min, 0));
            NodeLimits.Add(new NodeValueLimit("Internal ambient temperature Warning", "Cmui_Cmu_BoardTemp", 87.6, -50, LogLevel.Warning, 1, LedMode.NonCriticalFail, FailAction.NoAction, 0));
            NodeLimits.Add(new NodeValueLimit("Internal humidity Shutdown", "Cmui_Cmu_Humidity", 90.0, -20, LogLevel.Error, 3, LedMode.OvertempFail, FailAction.Shutdown10Min, 0));
            NodeLimits.Add(new NodeValueLimit("Internal humidity Alarm", "Cmui_Cmu_Humidity", 80.0, -20, LogLevel.Error, 2, LedMode.OvertempFail, FailAction.DeglazingMode, 0));
            NodeLimits.Add(new NodeValueLimit("Internal humidity Warning", "Cmui_Cmu_Humidity", 70.0, -20, LogLevel.Warning, 2, LedMode.NonCriticalFail, FailAction.NoAction, 0));
            NodeLimits.Add(new NodeValueLimit("Internal humidity High", "Cmui_Cmu_Humidity", 50.0, -20, LogLevel.Info, 1, LedMode.None, FailAction.NoAction, 0));

            // Both entries watch the same node under different limit names. Each has its own
            // counter, count and action, so the warning and the recovery attempt are tracked
            // separately.
            NodeLimits.Add(new NodeStatusAlarm("Illuminator Failure", "Cmui_Cmu_IllumFail", false, LogLevel.Warning, 1, LedMode.NonCriticalFail, FailAction.NoAction, 0));
            NodeLimits.Add(new NodeStatusAlarm("Try Illuminator failure Recovery", "Cmui_Cmu_IllumFail", false, LogLevel.Warning, 3, LedMode.None, FailAction.RecoverIlluminator, 0));

            // FactoryDefault is one of the actions that CheckEngine removes from NodeLimits once
            // actions are pending, so this check drops out after the first pass in which it fails.
            NodeLimits.Add(new NodeStatusAlarm("FailSafe button pressed during power up! Resetting configuration!", "Cmui_Cmu_FailSafeButton", false, LogLevel.Warning, 1, LedMode.Updating, FailAction.FactoryDefault, 0));

            // The two illuminator ID entries have different bounds on the same node, 63/1 and
            // 31/0, so one reading can fall outside one pair and inside the other.
            NodeLimits.Add(new NodeValueLimit("Illuminator not Connected", "Cmui_Cmu_IllumId", Convert.ToDouble(63), Convert.ToDouble(1), LogLevel.Warning, 1, LedMode.None, FailAction.NoAction, 0));
            NodeLimits.Add(new NodeValueLimit("Bad Illuminator Id", "Cmui_Cmu_IllumId", Convert.ToDouble(31), Convert.ToDouble(0), LogLevel.Warning, 1, LedMode.None, FailAction.NoAction, 0));

            // Bounds of 0 and 0 appear here and in the reset-reason entries below, so the node
            // reading is tested against zero.
            NodeLimits.Add(new NodeValueLimit("Cmu fault", "Cmui_Cmu_SystemFaults", Convert.ToDouble(0), Convert.ToDouble(0), LogLevel.Warning, 1, LedMode.None, FailAction.NoAction, 0));

            NodeLimits.Add(new NodeStatusAlarm("Unexpected LPR exposure len", "Cmui_Cmu_LprExposureLen", false, LogLevel.Info, 1, LedMode.None, FailAction.EnableIlluminator, 0));

            NodeLimits.Add(new NodeStatusAlarm("Communication with CMU Failure", "Cmui_Cmu_CommFail", false, LogLevel.Error, 3, LedMode.HardwareFail, FailAction.RecoverCmu, 0));

            NodeLimits.Add(new NodeValueLimit("Input voltage Failure", "Cmui_Pmu_Supply12v0psVoltage", 14.0, 10.0, LogLevel.Error, 3, LedMode.None, FailAction.NoAction, 0));
            // Two battery entries on one node share the upper bound 4.0 but have lower bounds 2.37
            // and 2.5. Only the 2.37 entry uses the NonCriticalFail LED mode.
            NodeLimits.Add(new NodeValueLimit("RTC battery very low! Unit might lose TimeDate", "Cmui_Pmu_SupplyVBat", 4.0, 2.37, LogLevel.InfoWarning, 10, LedMode.NonCriticalFail, FailAction.NoAction, 0));
            NodeLimits.Add(new NodeValueLimit("RTC battery low voltage warning. Less than 5% remaining", "Cmui_Pmu_SupplyVBat", 4.0, 2.5, LogLevel.InfoWarning, 10, LedMode.None, FailAction.NoAction, 0));
            NodeLimits.Add(new NodeValueLimit("High current consumption Warning", "Cmui_Pmu_ImonAvgMinute", 2.0, 0.2, LogLevel.Warning, 2, LedMode.None, FailAction.NoAction, 0));
            // The same node appears again further down with the opposite boolean argument, so this
            // entry and "Enabling Illuminator" react to opposite states of that node.
            NodeLimits.Add(new NodeStatusAlarm("Power supply is not POE+!", "Hal_Hal_PoeLowPower", false, LogLevel.Error, 1, LedMode.PoePlusFail, FailAction.ShutdownPlatereader, 0));
            NodeLimits.Add(new NodeStatusAlarm("Power supply does not support LLDP", "Hal_Poe_PoeClassSupported", true, LogLevel.Info, 1, LedMode.None, FailAction.NoAction, 0));
            NodeLimits.Add(new NodeStatusAlarm("Power supply did not assign enough power (POE+)", "Hal_Poe_PoeLowPower", false, LogLevel.Info, 1, LedMode.None, FailAction.NoAction, 0));
            NodeLimits.Add(new NodeStatusAlarm("Power supply is now POE+", "Hal_Hal_PoeRecovered", false, LogLevel.Info, 1, LedMode.None, FailAction.RecoverPlatereader, 0));

            NodeLimits.Add(new NodeStatusAlarm("Enabling Illuminator", "Hal_Hal_PoeLowPower", true, LogLevel.Info, 1, LedMode.None, FailAction.EnableIlluminator, 0));
            NodeLimits.Add(new NodeStatusAlarm("Production Jumper is mounted. System will not restart", "Cmui_Pmu_ProductionJumper", false, LogLevel.Warning, 1, LedMode.HardwareFail, FailAction.NoAction, 0));

            NodeLimits.Add(new NodeValueLimit("PMU Oscillator Warning, HSE", "Cmui_Pmu_OscFreq", 26.0e6, 24.0e6, LogLevel.Warning, 1, LedMode.HardwareFail, FailAction.NoAction, 0));
            // RemoveCheck entries are removed from NodeLimits after they fail with actions
            // pending. If RemoveCheck is the action chosen, CheckEngine reports SetSystemOk
            // instead.
            NodeLimits.Add(new NodeValueLimit("Last system reset due to Power Good Failure", "Cmui_Pmu_PowerGoodFail", Convert.ToDouble(0), Convert.ToDouble(0), LogLevel.Warning, 1, LedMode.None, FailAction.RemoveCheck, 0));
            NodeLimits.Add(new NodeValueLimit("Last system reset due to Power Fail reason", "Cmui_Pmu_PowerFailReason", Convert.ToDouble(0), Convert.ToDouble(0), LogLevel.Warning, 1, LedMode.None, FailAction.RemoveCheck, 0));
            NodeLimits.Add(new NodeValueLimit("Last system reset due to RCC reset flag", "Cmui_Pmu_ResetFlags", Convert.ToDouble(0), Convert.ToDouble(0), LogLevel.Warning, 1, LedMode.None, FailAction.RemoveCheck, 0));

            NodeLimits.Add(new NodeStatusAlarm("Communication with PMU Failure", "Cmui_Pmu_CommFail", false, LogLevel.Error, 3, LedMode.HardwareFail, FailAction.RecoverPmu, 0));

            NodeLimits.Add(new NodeValueLimit("FPGA Die temperature Shutdown", "FpgaMon_Fpga_DieTemp", 99, -55, LogLevel.Error, 2, LedMode.OvertempFail, FailAction.Shutdown10Min, 0));
            NodeLimits.Add(new NodeValueLimit("FPGA Die temperature Alarm", "FpgaMon_Fpga_DieTemp", 96, -53, LogLevel.Error, 2, LedMode.OvertempFail, FailAction.ShutdownPlatereader10Min, 0));
            NodeLimits.Add(new NodeValueLimit("FPGA Die temperature Warning", "FpgaMon_Fpga_DieTemp", 90.5, -50, LogLevel.Warning, 1, LedMode.NonCriticalFail, FailAction.NoAction, 0));

            NodeLimits.Add(new NodeStatusAlarm("FPGA DDR3 Failure", "FpgaMon_Fpga_Ddr3CalibNotComplete", false, LogLevel.Error, 3, LedMode.HardwareFail, FailAction.RetryRestart, 0));
            NodeLimits.Add(new NodeStatusAlarm("FPGA DDR3 PLL Failure", "FpgaMon_Fpga_Ddr3PllNotLocked", false, LogLevel.Error, 3, LedMode.HardwareFail, FailAction.RetryRestart, 0));
            NodeLimits.Add(new NodeStatusAlarm("FPGA CMOS PLL Failure", "FpgaMon_Fpga_CmosPllNotLocked", false, LogLevel.Error, 3, LedMode.HardwareFail, FailAction.RetryRestart, 0));
            NodeLimits.Add(new NodeStatusAlarm("FPGA PCIe PLL Failure", "FpgaMon_Fpga_PciePllNotLocked", false, LogLevel.Error, 3, LedMode.HardwareFail, FailAction.RetryRestart, 0));
            NodeLimits.Add(new NodeStatusAlarm("FPGA Vdma/Cdma Error", "FpgaMon_Fpga_DmaError", false, LogLevel.Info, 3, LedMode.None, FailAction.NoAction, 0));
            NodeLimits.Add(new NodeValueLimit("FPGA Oscillator Warning", "FpgaMon_Fpga_OscFreq", 200.02e6, 199.98e6, LogLevel.Warning, 1, LedMode.None, FailAction.NoAction, 0));
            NodeLimits.Add(new NodeValueLimit("PMU Oscillator Warning", "FpgaMon_Pmu_OscFreq", 25.0025e6, 24.9975e6, LogLevel.Warning, 1, LedMode.None, FailAction.NoAction, 0));

            NodeLimits.Add(new NodeStatusAlarm("Communication with FPGA Failure", "FpgaMon_Fpga_CommFail", false, LogLevel.Error, 3, LedMode.HardwareFail, FailAction.RetryRestart, 0));

            NodeLimits.Add(new NodeStatusAlarm("Wrong camera PCB connected to Lpr socket", "Evoi_LprCam_WrongPcbLprSocket", false, LogLevel.Error, 1, LedMode.HardwareFail, FailAction.ShutdownPlatereader, 0));
            NodeLimits.Add(new NodeStatusAlarm("Communication with EVO Interface Failure", "Evoi_Platereader_CommFail", false, LogLevel.Warning, 3, LedMode.None, FailAction.NoAction, 0));
            NodeLimits.Add(new NodeValueLimit("EvoDriver frame rate abnormal", "QuaneVikDrvr_QuaneVikDrvr_FrameRate", 35, 10, LogLevel.Warning, 3, LedMode.None, FailAction.NoAction, 0));
            NodeLimits.Add(new NodeValueLimit("EvoDriver sequencer skipped frames", "QuaneVikDrvr_QuaneVikDrvr_SeqFrmAct", 0, 0, LogLevel.Debug, 3, LedMode.None, FailAction.NoAction, 0));
            NodeLimits.Add(new NodeValueLimit("EvoDriver User Buffer Overrun", "QuaneVikDrvr_QuaneVikDrvr_UserOverruns", 3, 0, LogLevel.Debug, 3, LedMode.None, FailAction.NoAction, 0));
            NodeLimits.Add(new NodeValueLimit("EvoDriver Buffer possible Overrun", "QuaneVikDrvr_QuaneVikDrvr_DmaFillWarn", 0, 0, LogLevel.Warning, 3, LedMode.None, FailAction.NoAction, 0));
            NodeLimits.Add(new NodeValueLimit("FPGA VDMA LPR Errors", "QuaneVikDrvr_QuaneVikDrvr_VdmaLprErr", 0, 0, LogLevel.Debug, 3, LedMode.None, FailAction.NoAction, 0));
            NodeLimits.Add(new NodeValueLimit("FPGA CDMA Errors", "QuaneVikDrvr_QuaneVikDrvr_CdmaSgErr", 0, 0, LogLevel.Debug, 3, LedMode.None, FailAction.NoAction, 0));
            NodeLimits.Add(new NodeStatusAlarm("Communication with QuaneVik Failure", "QuaneVikDrvr_QuaneVikDrvr_CommFail", false, LogLevel.Error, 3, LedMode.HardwareFail, FailAction.RetryRestart, 0));

            // This is the only entry with count 5 besides the PerfCounter communication entry
            // below, and both use the PlatereaderFail LED mode.
            NodeLimits.Add(new NodeValueLimit("Platereader stalled or very low FPS", "PerfCounter_Platereader_FrameRate", 35, 1, LogLevel.Error, 5, LedMode.PlatereaderFail, FailAction.NoAction, 0));
            NodeLimits.Add(new NodeStatusAlarm("Communication with PlateReader PerfCounter Failure", "PerfCounter_Platereader_CommFail", false, LogLevel.Error, 5, LedMode.PlatereaderFail, FailAction.ReinstallPerfCounters, 0));

            NodeLimits.Add(new NodeStatusAlarm("PlateReader is not Running", "Hal_Platereader_NotRunning", false, LogLevel.InfoWarning, 3, LedMode.PlatereaderFail, FailAction.NoAction, 0));

            NodeLimits.Add(new NodeValueLimit("Portal is very slow", "Hal_Portal_RequestTime", 1000, 0, LogLevel.InfoWarning, 3, LedMode.None, FailAction.NoAction, 0));
            NodeLimits.Add(new NodeStatusAlarm("Portal is not Running", "Hal_Portal_NotRunning", false, LogLevel.Warning, 3, LedMode.NonCriticalFail, FailAction.NoAction, 0));

            // get the requirements from the global config
            var requirements = Lantedor.LicensePlateManagement.PlateReader.Configuration.MinimumFirmwareVersions.GetRequirements(this.ContextSensorType);

            // build a dynamic class for component versions...
            var componentVersion = new ComponentVersion(requirements);

            // The requirements returned for the context sensor type set the lower version bound of
            // each entry. The upper bounds are fixed here, so a component fails if it is older
            // than required or newer than the ceiling.
            NodeVersions = new List<NodeLimitClass>();
            // The upper bound keeps the required major number and sets minor to 9999. For example,
            // a required 3.2 gives the range 3.2 to 3.9999. The requirements must supply this
            // component, because .Major is read from its value.
            NodeVersions.Add(new NodeVersionLimit("Wrong Lpr CMOS version", "Evoi_LprCam_CmosVersion", new Version(componentVersion.Evoi_LprCam_CmosVersion.Major, 9999), componentVersion.Evoi_LprCam_CmosVersion, LogLevel.Error, 1, LedMode.HardwareFail, FailAction.NoAction, 0));
            // The ceilings written as strings are parsed with Version.Parse. The FPGA ceiling has
            // three parts, the others have four.
            NodeVersions.Add(new NodeVersionLimit("Wrong FPGA firmware version", "FpgaMon_Fpga_FirmVersion", Version.Parse("1.99.9999"), componentVersion.FpgaMon_Fpga_FirmVersion, LogLevel.Error, 1, LedMode.HardwareFail, FailAction.NoAction, 0));
            NodeVersions.Add(new NodeVersionLimit("Wrong Cmu firmware version", "Cmui_Cmu_FirmVersion", Version.Parse("1.9.9999.9999"), componentVersion.Cmui_Cmu_FirmVersion, LogLevel.Error, 1, LedMode.HardwareFail, FailAction.NoAction, 0));
            NodeVersions.Add(new NodeVersionLimit("Wrong Pmu firmware version", "Cmui_Pmu_RunningFirmVersion", Version.Parse("1.9.9999.9999"), componentVersion.Cmui_Pmu_RunningFirmVersion, LogLevel.Error, 1, LedMode.HardwareFail, FailAction.NoAction, 0));
            NodeVersions.Add(new NodeVersionLimit("Wrong Hal firmware version", "Hal_Hal_FirmVersion", Version.Parse("12.9.9999.9999"), componentVersion.Hal_Hal_FirmVersion, LogLevel.Error, 1, LedMode.HardwareFail, FailAction.NoAction, 0));
            NodeVersions.Add(new NodeVersionLimit("Wrong QuaneVik driver version", "System_QuaneVikDrvr_FirmVersion", Version.Parse("12.999.9999.9999"), componentVersion.System_QuaneVikDrvr_FirmVersion, LogLevel.Error, 1, LedMode.HardwareFail, FailAction.NoAction, 0));
            NodeVersions.Add(new NodeVersionLimit("Wrong Cmu Driver version", "System_CmuDrvr_FirmVersion", Version.Parse("12.999.9999.9999"), componentVersion.System_CmuDrvr_FirmVersion, LogLevel.Error, 1, LedMode.HardwareFail, FailAction.NoAction, 0));
            NodeVersions.Add(new NodeVersionLimit("Wrong FPGA Flash Driver version", "System_FpgaFlashDrvr_FirmVersion", Version.Parse("12.999.9999.9999"), componentVersion.System_FpgaFlashDrvr_FirmVersion, LogLevel.Warning, 1, LedMode.None, FailAction.NoAction, 0));
            NodeVersions.Add(new NodeVersionLimit("Wrong WinpCap Driver version", "System_WinPCap_FirmVersion", Version.Parse("4.1.9999.9999"), componentVersion.System_WinPCap_FirmVersion, LogLevel.Warning, 1, LedMode.None, FailAction.NoAction, 0));

            // The context-camera checks are appended last, so they come after all the fixed
            // entries in NodeLimits and NodeVersions. With SensorType.None they are never created.
            if (this.ContextSensorType != Lantedor.LicensePlateManagement.PlateReader.Configuration.SensorType.None)
            {
                //Synchronization check
                NodeLimits.Add(new NodeValueLimit("Exposure Synchronization time difference failure", "FpgaMon_Fpga_DeltaTExposure", 3000, 1000, LogLevel.Warning, 3, LedMode.None, FailAction.ResyncCmos, 0));
                // The minimum and maximum delta entries use the same 3000/1000 bounds as the
                // running delta but take no action. Only the first entry triggers ResyncCmos.
                NodeLimits.Add(new NodeValueLimit("Exposure Synchronization minimum time difference failure", "FpgaMon_Fpga_DeltaTMinExposure", 3000, 1000, LogLevel.Warning, 1, LedMode.None, FailAction.NoAction, 0));
                NodeLimits.Add(new NodeValueLimit("Exposure Synchronization maximum time difference failure", "FpgaMon_Fpga_DeltaTMaxExposure", 3000, 1000, LogLevel.Warning, 1, LedMode.None, FailAction.NoAction, 0));

                NodeLimits.Add(new NodeStatusAlarm("Wrong camera PCB connected to Ctx socket", "Evoi_CtxCam_WrongPcbCtxSocket", false, LogLevel.Error, 1, LedMode.HardwareFail, FailAction.ShutdownPlatereader, 0));
                NodeLimits.Add(new NodeValueLimit("FPGA VDMA-Y CTX Errors", "QuaneVikDrvr_QuaneVikDrvr_VdmaCtxYErr", 0, 0, LogLevel.Debug, 3, LedMode.None, FailAction.NoAction, 0));
                NodeLimits.Add(new NodeValueLimit("FPGA VDMA-UV CTX Errors", "QuaneVikDrvr_QuaneVikDrvr_VdmaCtxUVErr", 0, 0, LogLevel.Debug, 3, LedMode.None, FailAction.NoAction, 0));
                NodeLimits.Add(new NodeValueLimit("FPGA VDMA-Meta CTX Errors", "QuaneVikDrvr_QuaneVikDrvr_VdmaCtxMetaErr", 0, 0, LogLevel.Debug, 3, LedMode.None, FailAction.NoAction, 0));

                // As with the LPR camera, the ceiling keeps the required major number with minor
                // 9999, and the requirements must supply this component.
                NodeVersions.Add(new NodeVersionLimit("Wrong Ctx CMOS version", "Evoi_CtxCam_CmosVersion", new Version(componentVersion.Evoi_CtxCam_CmosVersion.Major, 9999), componentVersion.Evoi_CtxCam_CmosVersion, LogLevel.Error, 1, LedMode.HardwareFail, FailAction.NoAction, 0));
            }
        }

        /// <summary>
        /// Holds the minimum versions as properties whose names match node names. Properties that
        /// the requirements do not mention stay null.
        /// </summary>
        private class ComponentVersion
        {
            public Version FpgaMon_Fpga_FirmVersion { get; private set; }
            public Version FpgaMon_Fpga_PcbVersion { get; private set; }
            public Version Cmui_Cpu_PcbVersion { get; private set; }
            public Version Cmui_Cmu_FirmVersion { get; private set; }
            public Version Cmui_Pmu_RunningFirmVersion { get; private set; }
            public Version Hal_Hal_FirmVersion { get; private set; }
            public Version System_QuaneVikDrvr_FirmVersion { get; private set; }
            public Version System_CmuDrvr_FirmVersion { get; private set; }
            public Version System_FpgaFlashDrvr_FirmVersion { get; private set; }
            public Version System_Bios_FirmVersion { get; private set; }
            public Version System_WinPCap_FirmVersion { get; private set; }
            public Version Evoi_LprCam_PcbVersion { get; private set; }
            public Version Evoi_LprCam_CmosVersion { get; private set; }
            public Version Evoi_CtxCam_PcbVersion { get; private set; }
            public Version Evoi_CtxCam_CmosVersion { get; private set; }

            public ComponentVersion(List<Lantedor.LicensePlateManagement.PlateReader.Configuration.MinimumFirmwareVersions.ComponentVersion> requirements)
            {
                Type type = typeof(ComponentVersion);

                // set the versions from the requirements
                foreach (var requirement in requirements)
                {
                    // The requirement's ComponentType string is used directly as a property name,
                    // so it must match one of the names above exactly, including case.
                    var propertyName = requirement.ComponentType;
                    // Only public instance properties are found. The private setters still count
                    // as writable through reflection, which is what the CanWrite test checks.
                    var propertyInfo = type.GetProperty(propertyName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                    if (null != propertyInfo && propertyInfo.CanWrite)
                    {
                        // Version.Parse throws on a malformed version string, and that exception
                        // leaves the enclosing constructor.
                        propertyInfo.SetValue(this, Version.Parse(requirement.Version), null);
                    }
                    else
                    {
                        // A requirement with an unknown name is only logged at debug level and
                        // otherwise ignored.
                        Log.LogDebug(LoggerVerboseSource, "[ComponentVersion] Cannot find property with that name: " + propertyName);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when at least one limit failed in this pass. The out values give the
        /// failing limits, the chosen action and the LED-category flags. systemOk turns false as
        /// soon as any limit whose node was found fails, even if its counter has not yet made the
        /// fail active.
        /// </summary>
        public bool CheckEngine(List<NodeClass> nodes, out List<NodeLimitClass> nodesFailing, out FailAction failAction,
            out bool overtempFail, out bool poeFail, out bool hardwareFail, out bool platereaderFail, out bool nonCriticalFail, out bool systemOk)
        {
            nodesFailing = new List<NodeLimitClass>();
            failAction = FailAction.NoAction;
            overtempFail = false;
            poeFail = false;
            hardwareFail = false;
            platereaderFail = false;
            nonCriticalFail = false;
            systemOk = true;
            // The removal below runs only after this loop ends, so NodeLimits is not changed while
            // it is being enumerated.
            foreach (NodeLimitClass nodeLimit in NodeLimits)
            {
                NodeClass node;
                // When the node is absent, the limit counts as passing, so its fail counter is
                // reset and it does not affect systemOk.
                var b = NodeClass.FindNodeWithName(nodes, nodeLimit.NodeName, out node);
                bool failing;
                if (b)
                {
                    failing = nodeLimit.NodeCheckLimits(node);
                    if (failing)
                        systemOk = false;
                }
                else
                {
                    Log.LogDebug(LoggerVerboseSource, "Could not find Limit " + nodeLimit.LimitName + ", Node: " + nodeLimit.NodeName + " in node list");
                    failing = false;
                }
                // This is the first limit with the same LimitName. With unique names it is
                // nodeLimit itself.
                int idx = NodeLimits.FindIndex(x => x.LimitName.Equals(nodeLimit.LimitName));
                if (idx >= 0)
                {
                    if (failing)
                    {
                        // Every failing limit goes into nodesFailing, but the LED flags are set
                        // only once IsFailActive reports true, so a short failure is listed
                        // without lighting an LED category.
                        NodeLimits[idx].IncrementFailCount();
                        nodesFailing.Add(nodeLimit);
                        // Each flag is OR-ed, so several categories can be true in one pass if
                        // different active limits carry different LED modes.
                        if (NodeLimits[idx].IsFailActive())
                        {
                            overtempFail |= nodeLimit.LedModeIfFail == LedMode.OvertempFail;
                            poeFail |= nodeLimit.LedModeIfFail == LedMode.PoePlusFail;
                            hardwareFail |= nodeLimit.LedModeIfFail == LedMode.HardwareFail;
                            platereaderFail |= nodeLimit.LedModeIfFail == LedMode.PlatereaderFail;
                            nonCriticalFail |= nodeLimit.LedModeIfFail == LedMode.NonCriticalFail;
                        }
                    }
                    else
                    {
                        // One passing check clears the counter, so failures must come one after
                        // another for IsFailActive to be reached.
                        NodeLimits[idx].ResetFailCount();
                    }
                }
            }

            // The action is chosen before any removal. The chosen limit is marked as done through
            // its index in NodeLimits while that index is still valid.
            if (nodesFailing.Count > 0)
            {
                bool actionsPending = GetFailActionHigestPriority(nodesFailing, out failAction);
                if (actionsPending)
                {
                    //remove from check list all every action set as RemoveCheck
                    foreach (var nodeLimit in nodesFailing)
                    {
                        // Remove-once actions are deleted whether or not they were the chosen
                        // action. An EnableIlluminator limit stays in the list when the chosen
                        // action is FactoryDefault, so it can run on a later pass.
                        if (nodeLimit.RunIfFail == FailAction.RemoveCheck ||
                            nodeLimit.RunIfFail == FailAction.FactoryDefault ||
                            (nodeLimit.RunIfFail == FailAction.EnableIlluminator && failAction != FailAction.FactoryDefault))
                        {
                            string limitName = nodeLimit.LimitName;
                            int idx = NodeLimits.FindIndex(x => x.LimitName.Equals(limitName));
                            if (idx >= 0)
                            {
                                // The lookup is repeated for each removal, because removing an
                                // entry shifts the indexes of the entries after it.
                                NodeLimits.RemoveAt(idx);
                            }
                        }
                    }
                    // RemoveCheck is changed to SetSystemOk only when it is the chosen action, so
                    // the caller never gets RemoveCheck back.
                    if (failAction == FailAction.RemoveCheck)
                    {
                        failAction = FailAction.SetSystemOk;
                    }

                }
                // Returns true even when no action is pending, in which case failAction stays
                // NoAction.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Works like CheckEngine on NodeVersions: missing nodes pass, counters go up or are reset,
        /// and true is returned when any version limit failed. Only the HardwareFail category is
        /// reported, and no entries are removed.
        /// </summary>
        public bool CheckVersions(List<NodeClass> nodes, out List<NodeLimitClass> nodesFailing, out FailAction failAction, out bool hardwareFail, out bool systemOk)
        {
            nodesFailing = new List<NodeLimitClass>();
            failAction = FailAction.NoAction;
            hardwareFail = false;
            systemOk = true;

            // Each NodeVersionLimit compares the node against the lower and upper Version bounds
            // set in the constructor.
            foreach (NodeLimitClass nodeLimit in NodeVersions)
            {
                NodeClass node;
                var b = NodeClass.FindNodeWithName(nodes, nodeLimit.NodeName, out node);
                bool failing;
                if (b)
                {
                    failing = nodeLimit.NodeCheckLimits(node);
                    if (failing)
                        systemOk = false;
                }
                else
                {
                    Log.LogDebug(LoggerVerboseSource, "Could not find Limit " + nodeLimit.LimitName + ", Node: " + nodeLimit.NodeName + " in node list");
                    failing = false;
                }
                int idx = NodeVersions.FindIndex(x => x.LimitName.Equals(nodeLimit.LimitName));
                if (idx >= 0)
                {
                    if (failing)
                    {
                        NodeVersions[idx].IncrementFailCount();
                        nodesFailing.Add(nodeLimit);
                        // hardwareFail is set only after IsFailActive holds. Every version entry
                        // has count 1, and most of them, though not the FPGA Flash and WinPCap
                        // driver entries, use the HardwareFail LED mode.
                        if (NodeVersions[idx].IsFailActive())
                        {
                            hardwareFail |= nodeLimit.LedModeIfFail == LedMode.HardwareFail;
                        }
                    }
                    else
                    {
                        NodeVersions[idx].ResetFailCount();
                    }
                }
            }

            // failAction is chosen by the same helper as in CheckEngine. Its pending result is not
            // used here, and nothing is removed.
            if (nodesFailing.Count > 0)
            {
                bool actionsPending = GetFailActionHigestPriority(nodesFailing, out failAction);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds one text block with one entry per limit, in list order. Each entry is formatted
        /// by the limit with the given field separator, and newLine is placed between entries.
        /// </summary>
        public string PrintNodesStatus(List<NodeClass> nodes, List<NodeLimitClass> nodeLimits, string separator, string newLine)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var nodeLimit in nodeLimits)
            {
                // The newline goes in only after something has been written, so there is none
                // before the first entry. An empty first entry would also suppress the next
                // newline.
                if (sb.Length > 0)
                {
                    sb.Append(newLine);
                }
                NodeClass node;
                var b = NodeClass.FindNodeWithName(nodes, nodeLimit.NodeName, out node);
                string str;
                if (b)
                    str = nodeLimit.PrintNode(node, separator);
                else
                {
                    Log.LogDebug(LoggerVerboseSource, "Could not find Limit " + nodeLimit.LimitName + ", Node: " + nodeLimit.NodeName + " in node list");
                    // A limit whose node is missing is still printed, using a fresh NodeValue, so
                    // the output keeps one entry per limit.
                    str = nodeLimit.PrintNode(new NodeValue(), separator);
                }
                sb.Append(str);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns true when at least one failing limit says its action should run. In that case
        /// the highest-priority action among them is written to runIfFail, and that limit's counter
        /// is marked as done. Otherwise runIfFail stays NoAction.
        /// </summary>
        private bool GetFailActionHigestPriority(List<NodeLimitClass> nodesFailing, out FailAction runIfFail)
        {
            NodeLimitClass nodeLimitWithHigestActionPriority;
            int indexInCheckList;
            bool actionsPending = false;
            runIfFail = FailAction.NoAction;
            List<NodeLimitClass> nodesFailingToRecover = new List<NodeLimitClass>();
            // Only limits for which ShouldRunAction is true take part in the choice. Other failing
            // limits are listed but cannot set the action.
            foreach (NodeLimitClass nodeLimit in nodesFailing)
            {
                if (nodeLimit.ShouldRunAction())
                {
                    actionsPending = true;
                    nodesFailingToRecover.Add(nodeLimit);
                }
            }

            if (actionsPending)
            {
                // The returned index refers to NodeLimits, so the done mark and the returned
                // action are read from the list entry itself.
                bool b = GetHigherPriorityAction(nodesFailingToRecover, out nodeLimitWithHigestActionPriority, out indexInCheckList);
                if (b && indexInCheckList >= 0)
                {
                    // Marking the counter as done tells the limit its action has been given out,
                    // and this state stays with the limit for later passes.
                    NodeLimits[indexInCheckList].SetFailCountToActionDone();
                    runIfFail = NodeLimits[indexInCheckList].RunIfFail;
                }
            }
            return actionsPending;
        }

        /// <summary>
        /// Priority is the numeric value of the FailAction, and a lower value wins. For example,
        /// with pending actions valued 4 and 2 and NoAction valued higher, the action with 2 wins.
        /// Returns true whenever the list is non-empty, and gives the NodeLimits index of the
        /// winner.
        /// </summary>
        private bool GetHigherPriorityAction(List<NodeLimitClass> nodes, out NodeLimitClass nodeLimit, out int listIndex)
        {
            bool actionFound = false;
            NodeLimitClass nodeLim = new NodeValueLimit();

            // The parse of ToString gives the same enum value back, and Convert.ToUInt32 turns it
            // into its number. Starting from NoAction means only actions numbered below NoAction
            // can win.
            uint priority = Convert.ToUInt32(Enum.Parse(typeof(FailAction),FailAction.NoAction.ToString())); 
            listIndex = -1;
            if (nodes.Count > 0)
            {
                foreach (var node in nodes)
                {
                    uint priorityCaluclated = Convert.ToUInt32(Enum.Parse(typeof(FailAction), node.RunIfFail.ToString()));
                    // The comparison is strict, so when two limits have the same action, the first
                    // one in the list is kept.
                    if (priorityCaluclated < priority)
                    {
                        nodeLim = node;
                        priority = priorityCaluclated;
                    }
                }

                // The index is found again by LimitName in NodeLimits. If nothing ranked below
                // NoAction, nodeLim is still the blank NodeValueLimit made above, and the lookup
                // uses its name.
                listIndex = NodeLimits.FindIndex(x => x.LimitName.Equals(nodeLim.LimitName));
                actionFound = true;
            }
            // The caller uses listIndex rather than this reference to mark the action done and to
            // read the action.
            nodeLimit = nodeLim;
            return actionFound;
        }
    }
}
