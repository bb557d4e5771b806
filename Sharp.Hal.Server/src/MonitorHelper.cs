/*
 * Gathers device health readings from several hardware and software sources into two lists of
 * nodes, numeric values and boolean statuses, for callers that poll them. GetAllInfo runs every
 * per-source helper in a fixed order, but at most once per 100 ms across all instances: a static
 * stopwatch, the last poll time and the last returned lists are shared under one lock, and callers
 * inside that window get the previous lists and false. Each helper appends its nodes, catches its
 * own exceptions and reports success; most record a CommFail status node. Driver and
 * performance-counter readings are turned into rates by subtracting a baseline that each read then
 * moves forward.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;

using CmuInterfaceControl;

using static Quanevik.DriverAdapter;

namespace Lantedor.Sharp.Hal
{
    /// <summary>
    /// Each instance holds its own counter baselines, PoE manager and portal helper, while the
    /// throttling clock, the backup lists and the plate-reader running flag are static and so are
    /// shared by every instance.
    /// </summary>
    public class MonitorHelper
    {
        private const string LoggerSource                           = "Sharp HAL";
        private const string LoggerVerboseSource                    = "Sharp HAL (Verbose)";
        /// <summary>
        /// Performance counters are read from this aggregate instance of the category below; of the
        /// counter names here, only the FPS one is read in this class.
        /// </summary>
        private const string TotalInstanceName                      = "Total";
        private const string BestPlatePerSecondPerformanceCounterName   = "BestPlatePerSecond";
        private const string ExposureSetPerSecondPerformanceCounterName = "ExposureSetPerSecond";
        private const string FpsPerformanceCounterName              = "FPS";
        private const string GrabbedImagePerSecondPerformanceCounterName = "GrabbedImagePerSecond";
        private const string LiveReadPerSecondPerformanceCounterName    = "LiveReadPerSecond";
        private const string PerformanceCounterCategoryName             = "QualaZo.LprCamera";
        private const string ProcessingStartedPerSecondPerformanceCounterName = "ProcessingStartedPerSecond";
        private const string SyncsPerSecondCounterName                  = "SyncsPerSecond";

        #region public functions -----------------------------------------------
        /// <summary>
        /// Construction takes the first baselines for the driver counters and the FPS performance
        /// counter, so the first rates reported span from construction to the first poll.
        /// </summary>
        public MonitorHelper(PoeManager poeManager)
        {
            m_PoeManager = poeManager;

            // The stopwatch is static, so only the first instance in the process starts it and
            // seeds the last poll time; later instances keep the running clock and the throttle
            // window carries across instances.
            if (!s_stopwatch.IsRunning)
            {
                s_stopwatch.Start();
                s_lastMonitorTime = s_stopwatch.Elapsed;
            }

            ResetEvoDriverCounters();
            EvoInterfaceControl.FpgaMonitoring.InitFpgaTemperature();

            m_portalHelper = new PortalHelper(5000); // Portal check is slow, so put it here and don't make Monitor slower.

            // The sensor types are used only for the warning below; if the hardware configuration
            // cannot be loaded, m_hasContextCamera keeps its default false and every
            // context-camera node is later marked NotRunning.
            SensorType lprSensor;
            SensorType ctxSensor;
            try
            {
                HardwareConfiguration hardware = HardwareConfiguration.Load(new FileSystem());
                lprSensor = hardware.LprSensorType;
                ctxSensor = hardware.ContextSensorType;
                // Only SensorType.NotFound counts as having no context camera; any other value,
                // including Unknown read from the file, counts as present.
                m_hasContextCamera = ctxSensor != SensorType.NotFound;
            }
            catch (Exception)
            {
                lprSensor = SensorType.Unknown;
                ctxSensor = SensorType.Unknown;
                Log.LogWarning(LoggerSource, "Could not find Hardware.config file. Using LprSensor: " + lprSensor + " and CtxSensor: " + ctxSensor);
            }
        }

        /// <summary>
        /// Flattens the node lists into name-keyed dictionaries. Every node adds a key, but the
        /// value is non-null only when the node holds a boxed double (or bool) and its status is
        /// Valid. Dictionary.Add throws if two nodes give the same Name. The returned flag is that
        /// of GetAllInfo, so it is false when backup lists were served.
        /// </summary>
        public bool GetMonitorDictionary(out Dictionary<string, double?> valueDict, out Dictionary<string, bool?> statusDict)
        {
            valueDict = new Dictionary<string, double?>();
            statusDict = new Dictionary<string, bool?>();

            bool success = GetAllInfo(out List<NodeClass> valueNodes, out List<NodeClass> statusNodes);

            foreach (NodeClass node in valueNodes)
            {
                double? value = null;
                // The type test is exact: only a boxed double passes, and anything else leaves the
                // entry null.
                if (node.Value is double && node.Status == Status.Valid)
                    value = (double)node.Value;

                valueDict.Add(node.Name, value);
            }

            foreach (NodeClass node in statusNodes)
            {
                bool? value = null;
                if (node.Value is bool && node.Status == Status.Valid)
                    value = (bool)node.Value;

                statusDict.Add(node.Name, value);
            }

            return success;
        }

        /// <summary>
        /// Polls every source and returns true only if every helper succeeded. Example: calls at 0
        /// ms and 60 ms since the last poll; the second returns the lists from the first and false,
        /// and a call at 130 ms polls again.
        /// </summary>
        public bool GetAllInfo(out List<NodeClass> valueNodes, out List<NodeClass> statusNodes)
        {
            valueNodes = new List<NodeClass>();
            statusNodes = new List<NodeClass>();
            bool success;

            // This check outside the lock only decides whether to log; the decision that counts is
            // repeated under the lock below.
            if (s_stopwatch.Elapsed - s_lastMonitorTime < s_MinimumMonitorInterval)
            {
                Log.LogDebug(LoggerVerboseSource, "Values are not valid because too little time has elapsed between current and last query time. Used backup values. Elapsed: " + (s_stopwatch.Elapsed - s_lastMonitorTime).TotalMilliseconds.ToString("F0") + " ms");
            }

            lock (s_countersLock)
            {
                if (s_stopwatch.Elapsed - s_lastMonitorTime < s_MinimumMonitorInterval)
                {
                    // The backup lists are handed out as the same list instances, not copies, so
                    // every caller served from backup shares them. Before any full poll has
                    // finished they are null and the fresh empty lists stay.
                    if (s_valueNodesBackup != null)
                        valueNodes = s_valueNodesBackup;

                    if (s_statusNodesBackup != null)
                        statusNodes = s_statusNodesBackup;

                    return false;
                }
                // Claiming the window before polling, while still inside the lock, makes
                // concurrent callers arriving within 100 ms take the backup path instead of
                // querying the hardware in parallel.
                s_lastMonitorTime = s_stopwatch.Elapsed;
            }

            // The non-short-circuit &= lets every helper run even after one fails.
            // GetPlatereaderInfo, near the end, refreshes s_platereaderRunning, so the CMU, FPGA,
            // interface and driver helpers before it use the flag from the previous poll or from
            // SetPlateReaderRunning.
            success = GetCmuInfo(ref valueNodes, ref statusNodes);
            success &= GetPmuInfo(ref valueNodes, ref statusNodes);
            success &= GetPoeInfo(ref valueNodes, ref statusNodes, false);
            success &= GetFpgaInfo(ref valueNodes, ref statusNodes);
            success &= GetCpuInfo(ref valueNodes, ref statusNodes);
            success &= GetEthInfo(ref valueNodes, ref statusNodes);
            success &= GetEvoInterfaceInfo(ref valueNodes, ref statusNodes);
            success &= GetEvoDriverInfo(ref valueNodes, ref statusNodes);
            success &= GetPlatereaderInfo(ref valueNodes, ref statusNodes);
            success &= GetPortalInfo(ref valueNodes, ref statusNodes);

            // Backups are replaced only after a full poll, so a caller served from backup during a
            // poll gets the lists of the previous poll.
            lock (s_countersLock)
            {
                s_valueNodesBackup = valueNodes;
                s_statusNodesBackup = statusNodes;
            }

            return success;
        }

        /// <summary>
        /// Polls a subset of sources with no throttling and without touching the shared backups or
        /// the last poll time. It passes startPoe true, so the PoE client is started and the PoE
        /// recovery flag is not read.
        /// </summary>
        public bool GetStartupInfo(out List<NodeClass> valueNodes, out List<NodeClass> statusNodes)
        {
            valueNodes = new List<NodeClass>();
            statusNodes = new List<NodeClass>();
            bool success = GetCmuInfo(ref valueNodes, ref statusNodes);
            success &= GetPmuInfo(ref valueNodes, ref statusNodes);
            success &= GetPoeInfo(ref valueNodes, ref statusNodes, true);
            success &= GetFpgaInfo(ref valueNodes, ref statusNodes);
            success &= GetCpuInfo(ref valueNodes, ref statusNodes);
            success &= GetEthInfo(ref valueNodes, ref statusNodes);
            return success;
        }

        /// <summary>
        /// Sets the shared static flag for all instances; the next GetPlatereaderInfo overwrites it
        /// with the value from StatusLedManager.
        /// </summary>
        public void SetPlateReaderRunning(bool plateReaderRunning)
        {
            s_platereaderRunning = plateReaderRunning;
        }

        /// <summary>
        /// Reads the PMU jumper on its own. If PMU communication throws, the result is true, the
        /// same as a jumper reading ON.
        /// </summary>
        public bool GetPmuFlagJumper()
        {
            bool productionJumper;
            try
            {
                PmuMonitorController pmu = new PmuMonitorController();
                productionJumper = (pmu.GetPlatformFlags().Jumper == (int)PmuJumper.ON);
            }
            catch (Exception ex)
            {
                Log.LogWarning(LoggerSource, "[GetPmuInfo] Pmu communication is failing: " + ex, ex);
                productionJumper = true;
            }
            return productionJumper;
        }

        public bool ResetPoeFlags()
        {
            return m_PoeManager.ResetPoePlusRecovered();
        }
        #endregion

        #region private functions ----------------------------------------------
        /// <summary>
        /// Raw readings are scaled by fixed divisors: voltages and currents by 1000, temperatures
        /// and humidity by 100. Example: a current of 1250 becomes 1.25 and a board temperature of
        /// 4235 becomes 42.35. If any controller call throws partway, the nodes already added stay
        /// in the lists and a CommFail true node is added after them.
        /// </summary>
        private static bool GetCmuInfo(ref List<NodeClass> valueNodes, ref List<NodeClass> statusNodes)
        {
            bool ok = false;

            try
            {
                double value;

                MonitorController m_cmu = new MonitorController();

                // Voltages and currents
                MonitorVoltagesAndCurrents vAndC = m_cmu.GetVoltagesAndCurrents();
                // Every CMU node is created Valid, except SystemFaults, which depends on whether
                // the plate reader is running.
                Status status = Status.Valid;

                value = Convert.ToDouble(vAndC.LedString1Current) / 1000;
                NodeClass node = new NodeValue(Interface.Cmui, Source.Cmu, Info.LedString1Current, value, status);
                valueNodes.Add(node);

                value = Convert.ToDouble(vAndC.LedString2Current) / 1000;
                node = new NodeValue(Interface.Cmui, Source.Cmu, Info.LedString2Current, value, status);
                valueNodes.Add(node);

                value = Convert.ToDouble(vAndC.SystemInputCurrent) / 1000;
                node = new NodeValue(Interface.Cmui, Source.Cmu, Info.SystemInputCurrent, value, status);
                valueNodes.Add(node);

                value = Convert.ToDouble(vAndC.LprLedString1SupplyVoltage) / 1000;
                node = new NodeValue(Interface.Cmui, Source.Cmu, Info.LprLedString1SupplyVoltage, value, status);
                valueNodes.Add(node);

                value = Convert.ToDouble(vAndC.LprLedString2SupplyVoltage) / 1000;
                node = new NodeValue(Interface.Cmui, Source.Cmu, Info.LprLedString2SupplyVoltage, value, status);
                valueNodes.Add(node);

                value = Convert.ToDouble(vAndC.ContextLedStringSupplyVoltage) / 1000;
                node = new NodeValue(Interface.Cmui, Source.Cmu, Info.ContextLedStringSupplyVoltage, value, status);
                valueNodes.Add(node);

                value = Convert.ToDouble(vAndC.LprLedString1CathodeVoltage) / 1000;
                node = new NodeValue(Interface.Cmui, Source.Cmu, Info.LprLedString1CathodeVoltage, value, status);
                valueNodes.Add(node);

                value = Convert.ToDouble(vAndC.LprLedString2CathodeVoltage) / 1000;
                node = new NodeValue(Interface.Cmui, Source.Cmu, Info.LprLedString2CathodeVoltage, value, status);
                valueNodes.Add(node);


                // Temperatures
                MonitorTemperatures temperatures = m_cmu.GetTemperatures();

                value = Convert.ToDouble(temperatures.Board) / 100;
                node = new NodeValue(Interface.Cmui, Source.Cmu, Info.BoardTemp, value, status);
                valueNodes.Add(node);


                // Humidity
                bool isPresent;

                HumidityController h_cmu = new HumidityController();

                isPresent = h_cmu.GetSensorPresence();
                node = new NodeStatus(Interface.Cmui, Source.Cmu, Info.HumiditySensor, isPresent, status);
                statusNodes.Add(node);

                value = Convert.ToDouble(h_cmu.GetSensor(HumiditySensorType.Temperature)) / 100;
                node = new NodeValue(Interface.Cmui, Source.Cmu, Info.BoardTemp2, value, status);
                valueNodes.Add(node);

                value = Convert.ToDouble(h_cmu.GetSensor(HumiditySensorType.Humidity)) / 100;
                node = new NodeValue(Interface.Cmui, Source.Cmu, Info.Humidity, value, status);
                valueNodes.Add(node);


                // Illuminator
                IlluminatorController i_cmu = new IlluminatorController();

                IllumId id = i_cmu.GetIllumId();
                // The illuminator id enum is reported by its numeric value.
                node = new NodeValue(Interface.Cmui, Source.Cmu, Info.IllumId, (double)id, status);
                valueNodes.Add(node);


                // Faults and Flags
                MonitorFaultFlags faults = m_cmu.GetFaultFlags();

                isPresent = (faults & MonitorFaultFlags.Illuminator) != 0;
                node = new NodeStatus(Interface.Cmui, Source.Cmu, Info.IllumFail, isPresent, status);
                statusNodes.Add(node);

                isPresent = (faults & MonitorFaultFlags.Failsafe) != 0;
                node = new NodeStatus(Interface.Cmui, Source.Cmu, Info.FailSafeButton, isPresent, status);
                statusNodes.Add(node);

                // Four bits are cleared before the remaining flags are reported as SystemFaults.
                // Example: if only LprRunning and ContextRunning are set, the reported value is 0.
                IlluminatorStatusFlags i_status= i_cmu.GetStatusFlags();
                i_status &= ~(IlluminatorStatusFlags.LprRunning | IlluminatorStatusFlags.ContextRunning | IlluminatorStatusFlags.Led1Voltage | IlluminatorStatusFlags.Led2Voltage);
                node = new NodeValue(Interface.Cmui, Source.Cmu, Info.SystemFaults, (int)i_status, s_platereaderRunning ? status : Status.NotRunning);
                valueNodes.Add(node);

                // This is a second read of the controller's flags rather than the masked copy
                // above, and its status is Valid whether or not the plate reader runs.
                isPresent = (i_cmu.GetStatusFlags() & IlluminatorStatusFlags.LprExposureLength) != 0;
                node = new NodeStatus(Interface.Cmui, Source.Cmu, Info.LprExposureLen, isPresent, Status.Valid);
                statusNodes.Add(node);


                // Communication check
                node = new NodeStatus(Interface.Cmui, Source.Cmu, Info.CommFail, false, Status.Valid);
                statusNodes.Add(node);

                ok = true;
            }
            catch (Exception ex)
            {
                NodeClass node = new NodeStatus(Interface.Cmui, Source.Cmu, Info.CommFail, true, Status.Valid);
                statusNodes.Add(node);
                Log.LogWarning(LoggerSource, "[GetCmuInfo] Cmu communication is failing: " + ex, ex);
            }

            return ok;
        }

        /// <summary>
        /// A failed FPGA communication check does not stop the method: every reading is still
        /// added, but the ones that depend on communication carry NotKnown, and CommFail is set
        /// from that check.
        /// </summary>
        private bool GetFpgaInfo(ref List<NodeClass> valueNodes, ref List<NodeClass> statusNodes)
        {
            bool ok = false;
            
            try
            {
                Status status = Status.Valid;
                Status commStatus = Status.Valid;

                // If communication is not valid, the chip may be turned off for example, all values are unusable.
                bool commOk = EvoInterfaceControl.FpgaMonitoring.CheckFpgaComm();
                if (!commOk)
                    commStatus = Status.NotKnown;

                // Fpga Temperature
                bool faultTemp = EvoInterfaceControl.FpgaMonitoring.CheckFpgaTemperature(out double dieTemp, out double maxTemp, out double minTemp, false);

                // The temperature is NotKnown when it falls outside the minimum and maximum the
                // FPGA reports, outside -100 to 200, or when communication failed. Example: 250 is
                // NotKnown whatever the limits. Otherwise a false return from the check is only
                // logged as out of bounds, and the node stays Valid.
                if (dieTemp > maxTemp || dieTemp < minTemp || dieTemp > 200 || dieTemp < -100 || commStatus == Status.NotKnown)
                {
                    status = Status.NotKnown; // This value cannot be limited, because these conditions happen at power down (when voltages comes back down).
                    Log.LogInformation(LoggerSource, "[GetFpgaInfo] Fpga Temperature is not valid: " + dieTemp + ", Max: " + maxTemp + ", Min: " + minTemp);
                }
                else if (!faultTemp)
                {
                    Log.LogWarning(LoggerSource, "[GetFpgaInfo] Fpga Temperature is out of bounds: " + dieTemp + ", Max: " + maxTemp + ", Min: " + minTemp);
                }
                NodeClass node = new NodeValue(Interface.FpgaMon, Source.Fpga, Info.DieTemp, dieTemp, status);
                valueNodes.Add(node);


                // Status Bits
                uint faultBits;
                EvoInterfaceControl.FpgaMonitoring.CheckStatusBits(out faultBits, false); // Not clearing the bits, because unknown state.
                // Each FaultFlags member is tested against the bits read and becomes a status node
                // under the Info member with the same name; a flag with no matching Info name is
                // skipped, and a flag whose value is 0 always reads false.
                foreach (string faultName in Enum.GetNames(typeof(EvoInterfaceControl.FpgaMonitoring.FaultFlags)))
                {
                    uint faultValue = Convert.ToUInt32(Enum.Parse(typeof(EvoInterfaceControl.FpgaMonitoring.FaultFlags), faultName));

                    bool isPresent = ((faultBits & faultValue) != 0);
                    if (Enum.TryParse(faultName, out Info faultEnum))
                    {
                        node = new NodeStatus(Interface.FpgaMon, Source.Fpga, faultEnum, isPresent, commStatus);
                        statusNodes.Add(node);
                    }
                }

                // Oscillator
                double freq = EvoInterfaceControl.FpgaMonitoring.GetFrequency_200Mhz();
                node = new NodeValue(Interface.FpgaMon, Source.Fpga, Info.OscFreq, freq, commStatus);
                valueNodes.Add(node);

                // Both oscillator readings use Info.OscFreq; the 25 MHz one is tagged Source.Pmu
                // and takes its status from the PCB-version lookup, forced to NotKnown when FPGA
                // communication failed.
                DiscoveryHelper.GetFpgaPcbVersion(out Status status25MHzFreq);
                if (commStatus == Status.NotKnown)
                    status25MHzFreq = Status.NotKnown;
                freq = EvoInterfaceControl.FpgaMonitoring.GetFrequency_25Mhz();
                node = new NodeValue(Interface.FpgaMon, Source.Pmu, Info.OscFreq, freq, status25MHzFreq);
                valueNodes.Add(node);


                // Exposure
                double delta = EvoInterfaceControl.FpgaMonitoring.GetExposureDeltaTus(out double deltaMin, out double deltaMax);
                // The exposure deltas count only when the plate reader runs and a context camera
                // exists; otherwise they are NotRunning even if communication failed.
                node = new NodeValue(Interface.FpgaMon, Source.Fpga, Info.DeltaTExposure, delta, s_platereaderRunning && m_hasContextCamera ? commStatus : Status.NotRunning);
                valueNodes.Add(node);

                node = new NodeValue(Interface.FpgaMon, Source.Fpga, Info.DeltaTMinExposure, deltaMin, s_platereaderRunning && m_hasContextCamera ? commStatus : Status.NotRunning);
                valueNodes.Add(node);

                node = new NodeValue(Interface.FpgaMon, Source.Fpga, Info.DeltaTMaxExposure, deltaMax, s_platereaderRunning && m_hasContextCamera ? commStatus : Status.NotRunning);
                valueNodes.Add(node);


                // Communication check
                node = new NodeStatus(Interface.FpgaMon, Source.Fpga, Info.CommFail, commStatus == Status.NotKnown, Status.Valid);
                statusNodes.Add(node);

                ok = true;
            }
            catch (Exception ex)
            {
                NodeClass node = new NodeStatus(Interface.FpgaMon, Source.Fpga, Info.CommFail, true, Status.Valid);
                statusNodes.Add(node);
                Log.LogWarning(LoggerSource, "[GetFpgaInfo] Fpga communication is failing: " + ex, ex);
            }

            return ok;
        }

        /// <summary>
        /// The interface counts as reachable only when GetEvoInterfaceInfo returns 1 and the plate
        /// reader is running, so a stopped plate reader also reports CommFail true.
        /// </summary>
        private bool GetEvoInterfaceInfo(ref List<NodeClass> valueNodes, ref List<NodeClass> statusNodes)
        {
            bool ok = false;
            NodeStatus node;

            Status commStatus = Status.NotKnown;

            try
            {
                Lantedor.Sharp.Hal.Io.EvoInterfaceInfoClass evoInfo;
                DiscoveryHelper.GetFpgaPcbVersion(out Status status25MHzFreq);

                bool wrongLpr = false, wrongCtx = false;

                int commOK = Lantedor.Sharp.Hal.Io.EvoInterfaceInfo.GetEvoInterfaceInfo(out evoInfo);

                if (commOK == 1 && s_platereaderRunning)
                {
                    commStatus = Status.Valid;

                    // The wrong-socket checks run only when the PCB-version lookup does not report
                    // Valid; otherwise both flags stay false. Each flag also needs its CMOS info
                    // to be valid, and the context flag needs a context camera.
                    if (status25MHzFreq != Status.Valid)
                    {
                        wrongLpr = evoInfo.LprCmosInfoIsValid && evoInfo.WrongLprConnected;
                        wrongCtx = evoInfo.CtxCmosInfoIsValid && evoInfo.WrongCtxConnected && m_hasContextCamera;
                    }
                }
                else
                {
                    commStatus = Status.NotKnown;
                }

                // A socket whose CMOS info is not valid, or the context socket without a context
                // camera, is reported as NotRunning instead of with the interface status.
                node = new NodeStatus(Interface.Evoi, Source.LprCam, Info.WrongPcbLprSocket, wrongLpr, evoInfo.LprCmosInfoIsValid ? commStatus : Status.NotRunning);
                statusNodes.Add(node);
                node = new NodeStatus(Interface.Evoi, Source.CtxCam, Info.WrongPcbCtxSocket, wrongCtx, evoInfo.CtxCmosInfoIsValid && m_hasContextCamera ? commStatus : Status.NotRunning);
                statusNodes.Add(node);

                node = new NodeStatus(Interface.Evoi, Source.Platereader, Info.CommFail, commStatus != Status.Valid, commStatus);
                statusNodes.Add(node);

                ok = true;
            }
            catch (Exception ex)
            {
                // If an exception occurs before the success branch, commStatus is still NotKnown,
                // so this CommFail node carries NotKnown too.
                node = new NodeStatus(Interface.Evoi, Source.Platereader, Info.CommFail, true, commStatus);
                statusNodes.Add(node);
                Log.LogWarning(LoggerSource, "[GetEvoInterfaceInfo] Communication with EVO Interface is failing: " + ex, ex);
            }

            return ok;
        }

        /// <summary>
        /// Records the current driver counts and the raw FPS counter as baselines and resets both
        /// baseline times. A nonzero GetCounts result stores a zeroed count set; an exception sets
        /// the FPS baseline to 0 and keeps whatever drvInfo holds. The times are reset on every
        /// path.
        /// </summary>
        private bool ResetEvoDriverCounters()
        {
            bool ok = false;
            GetCountsInfo drvInfo = new GetCountsInfo();
            try
            {
                using (Quanevik.DriverAdapter driver = new Quanevik.DriverAdapter())
                {
                    if (driver.GetCounts(out drvInfo) != 0)
                        drvInfo = new GetCountsInfo();
                    m_cntrsResetValue = drvInfo;
                    using (PerformanceCounter counter = GetTotalReadOnlyCounter(FpsPerformanceCounterName))
                        m_perfCountersResetValue = counter.RawValue;
                    ok = true;
                }
            }
            catch (Exception)
            {
                m_cntrsResetValue = drvInfo;
                m_perfCountersResetValue = 0;
            }
            TimeSpan now = s_stopwatch.Elapsed;
            m_perfCountersResetTime = now;
            m_countersResetTime = now;

            return ok;
        }

        /// <summary>
        /// Reports driver counts as deltas since the previous successful read, not as totals, along
        /// with a frame rate from the DMA transfer pair delta. Example: 300 more pairs over 10 s
        /// gives 30. A failed read keeps the old baseline, so the next successful delta spans the
        /// gap. An exception only logs and adds no node.
        /// </summary>
        private bool GetEvoDriverInfo(ref List<NodeClass> valueNodes, ref List<NodeClass> statusNodes)
        {
            bool ok = false;

            try
            {
                GetCountsInfo drvInfo;
                TimeSpan now = s_stopwatch.Elapsed;

                int commOK;
                using (Quanevik.DriverAdapter driver = new Quanevik.DriverAdapter())
                {
                    commOK = driver.GetCounts(out drvInfo);
                }

                if (commOK == 0)
                {
                    GetCountsInfo relDrvInfo = new GetCountsInfo() // use relative difference
                    {
                        DmaXferPairs = drvInfo.DmaXferPairs - m_cntrsResetValue.DmaXferPairs,
                        DmaFillWarn = drvInfo.DmaFillWarn - m_cntrsResetValue.DmaFillWarn,
                        VdmaLprErr = drvInfo.VdmaLprErr - m_cntrsResetValue.VdmaLprErr,
                        VdmaCtxYErr = drvInfo.VdmaCtxYErr - m_cntrsResetValue.VdmaCtxYErr,
                        VdmaCtxUVErr = drvInfo.VdmaCtxUVErr - m_cntrsResetValue.VdmaCtxUVErr,
                        VdmaCtxMetaErr = drvInfo.VdmaCtxMetaErr - m_cntrsResetValue.VdmaCtxMetaErr,
                        UserOverruns = drvInfo.UserOverruns - m_cntrsResetValue.UserOverruns,
                        SeqFrmAct = drvInfo.SeqFrmAct - m_cntrsResetValue.SeqFrmAct,
                        CdmaSgErr = drvInfo.CdmaSgErr - m_cntrsResetValue.CdmaSgErr,
                        VdmaFrames = drvInfo.VdmaFrames - m_cntrsResetValue.VdmaFrames,
                    };
                    TimeSpan relativeReset = now - m_countersResetTime;
                    double fpsRate = relDrvInfo.DmaXferPairs / relativeReset.TotalSeconds;

                    // Only public fields of the counts structure whose names match an Info member
                    // become nodes. Fields with Ctx in the name are NotRunning without a context
                    // camera, and all of them are NotRunning while the plate reader is stopped.
                    foreach (FieldInfo ite in relDrvInfo.GetType().GetFields())
                    {
                        // A value that does not fit a uint makes Convert throw, which ends the
                        // method through the catch with no CommFail node.
                        uint num = Convert.ToUInt32(ite.GetValue(relDrvInfo));
                        if (Enum.TryParse(ite.Name, out Info enumValue))
                        {
                            bool isValid = m_hasContextCamera || !ite.Name.Contains("Ctx");

                            NodeClass node = new NodeValue(Interface.QuaneVikDrvr, Source.QuaneVikDrvr, enumValue, num, s_platereaderRunning && isValid ? Status.Valid : Status.NotRunning);
                            valueNodes.Add(node);
                        }
                    }

                    {
                        NodeClass nodeFrameRate = new NodeValue(Interface.QuaneVikDrvr, Source.QuaneVikDrvr, Info.FrameRate, fpsRate, s_platereaderRunning ? Status.Valid : Status.NotRunning);
                        valueNodes.Add(nodeFrameRate);
                    }

                    // Moving the baseline here is what makes each poll report the counts for its
                    // own interval only.
                    m_countersResetTime = now;
                    m_cntrsResetValue = drvInfo;

                    ok = true;
                }
                {
                    // This block runs whatever GetCounts returned, so a nonzero return still
                    // yields a CommFail true node.
                    NodeClass node = new NodeStatus(Interface.QuaneVikDrvr, Source.QuaneVikDrvr, Info.CommFail, commOK != 0, Status.Valid);
                    statusNodes.Add(node);
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning(LoggerSource, "[GetEvoDriverInfo] Communication with EVO Driver is failing: " + ex, ex);
            }

            return ok;
        }

        /// <summary>
        /// Refreshes the shared plate-reader flag, which later polls and other instances read, and
        /// reports the plate reader's FPS performance counter as a rate since the previous read.
        /// </summary>
        private bool GetPlatereaderInfo(ref List<NodeClass> valueNodes, ref List<NodeClass> statusNodes)
        {
            bool ok = false;
            try
            {
                s_platereaderRunning = StatusLedManager.GetPlatereaderRunning();

                NodeClass node = new NodeStatus(Interface.Hal, Source.Platereader, Info.NotRunning, !s_platereaderRunning, Status.Valid);
                statusNodes.Add(node);

                bool commOk = GetPerfCounterDouble(FpsPerformanceCounterName, out double fpsRate);

                // A rate from a failed read is 0 and marked NotRunning, the same as when the plate
                // reader is stopped.
                node = new NodeValue(Interface.PerfCounter, Source.Platereader, Info.FrameRate, fpsRate, commOk && s_platereaderRunning ? Status.Valid : Status.NotRunning);
                valueNodes.Add(node);

                node = new NodeStatus(Interface.PerfCounter, Source.Platereader, Info.CommFail, !commOk, s_platereaderRunning ? Status.Valid : Status.NotRunning);
                statusNodes.Add(node);

                ok = true;
            }
            catch (Exception ex)
            {
                Log.LogWarning(LoggerSource, "[GetPlatereaderInfo] Should not get this: " + ex, ex);
            }
            return ok;
        }

        private bool GetPortalInfo(ref List<NodeClass> valueNodes, ref List<NodeClass> statusNodes)
        {
            bool ok = false;
            try
            {
                // The portal check is delegated to PortalHelper, whose status is used as given for
                // the not-running node.
                bool isOnline = m_portalHelper.IsPortalRunning(out Status status, out int reportInterval);
                NodeClass node = new NodeStatus(Interface.Hal, Source.Portal, Info.NotRunning, !isOnline, status);
                statusNodes.Add(node);

                // The reported request interval is treated as NotKnown whenever the portal is
                // offline.
                if (!isOnline)
                    status = Status.NotKnown;

                node = new NodeValue(Interface.Hal, Source.Portal, Info.RequestTime, (double)reportInterval, status);
                valueNodes.Add(node);

                ok = true;
            }
            catch (Exception ex)
            {
                Log.LogWarning(LoggerSource, "[GetPortalInfo] Should not get this: " + ex, ex);
            }
            return ok;
        }

        /// <summary>
        /// Reads the CPU temperature; a failed read still adds the value node, marked NotKnown,
        /// plus a CommFail true node, and the method still returns true.
        /// </summary>
        private bool GetCpuInfo(ref List<NodeClass> valueNodes, ref List<NodeClass> statusNodes)
        {
            bool ok = false;

            try
            {
                bool isOk = CpuMonitor.GetCpuTemperature(out double cpuTemp);
                NodeClass node = new NodeValue(Interface.System, Source.Cpu, Info.DieTemp, cpuTemp, isOk ? Status.Valid : Status.NotKnown);
                valueNodes.Add(node);
                node = new NodeStatus(Interface.System, Source.Cpu, Info.CommFail, !isOk, Status.Valid);
                statusNodes.Add(node);
                ok = true;
            }
            catch (Exception ex)
            {
                Log.LogWarning(LoggerSource, "[GetCpuInfo] Should not get this: " + ex, ex);
            }
            return ok;
        }

        /// <summary>
        /// Unlike most helpers, success here is true only when the Ethernet status is Valid, not
        /// merely when nothing threw. The link speed is NotKnown whenever the link is down.
        /// </summary>
        private bool GetEthInfo(ref List<NodeClass> valueNodes, ref List<NodeClass> statusNodes)
        {
            bool ok = false;
            try
            {
                Status status = EthCardHelper.GetEthCardStatus(out bool isLinkDown, out int linkSpeed);
                NodeClass node = new NodeStatus(Interface.System, Source.Eth, Info.LinkDown, isLinkDown, status);
                statusNodes.Add(node);
                node = new NodeValue(Interface.System, Source.Eth, Info.LinkSpeed, linkSpeed, isLinkDown ? Status.NotKnown : status);
                valueNodes.Add(node);

                node = new NodeStatus(Interface.System, Source.Eth, Info.CommFail, status != Status.Valid, Status.Valid);
                statusNodes.Add(node);

                ok = (status == Status.Valid);
            }
            catch (Exception ex)
            {
                Log.LogWarning(LoggerSource, "[GetEthInfo] Communication with Ethernet controller is failing: " + ex, ex);
            }
            return ok;
        }

        /// <summary>
        /// Reports PoE power state from the PMU's class flag and, unless the PMU reports the
        /// degraded class, from the PoE manager. When degraded, the manager is not queried: poePlus
        /// and poeLowPower stay false and both statuses stay NotKnown. Because productionStatus is
        /// always Valid, the method returns true unless something throws; an exception leaves
        /// earlier nodes and adds no CommFail node.
        /// </summary>
        private bool GetPoeInfo(ref List<NodeClass> valueNodes, ref List<NodeClass> statusNodes, bool startPoe)
        {
            bool ok = false;

            Status commStatus = Status.NotKnown;
            Status poeStatus = Status.NotKnown;

            bool poePlus = false;
            bool poeLowPower = false;
            bool poeRecovered = false;
            try
            {
                NodeClass node;
                PmuMonitorController pmu = new PmuMonitorController();
                PmuMonitorPlatformFlags platformFlags = pmu.GetPlatformFlags();

                Status productionStatus = Status.Valid;
                bool poeLowPowerFlag = (platformFlags.PoeClass == (int)PmuPoePowerClass.DEGRADED);

                if (!poeLowPowerFlag)
                {
                    if (startPoe)
                    {
                        if (!m_PoeManager.StartPoeClient())
                        {
                            commStatus = Status.NotKnown;
                            poeStatus = Status.NotKnown;
                        }
                    }
                    bool isRunning = m_PoeManager.GetPoeInfo(out poePlus, out poeLowPower);

                    commStatus = isRunning ? Status.Valid : Status.NotRunning;
                    poeStatus = (isRunning && poePlus) ? Status.Valid : Status.NotRunning;
                }
                // This node and the combined one below hold the inverse of low power, so true
                // means enough power.
                node = new NodeStatus(Interface.Cmui, Source.Pmu, Info.PoeLowPower, !poeLowPowerFlag, productionStatus);
                statusNodes.Add(node);
                node = new NodeStatus(Interface.Hal, Source.Poe, Info.PoeClassSupported, poePlus, commStatus);
                statusNodes.Add(node);
                node = new NodeStatus(Interface.Hal, Source.Poe, Info.PoeLowPower, !poeLowPower, poeStatus);
                statusNodes.Add(node);

                // Combined low-power state: with PoE plus negotiated, either the PMU degraded flag
                // or the manager's low-power flag counts; without it, only the PMU flag does.
                // Example: not degraded, poePlus true, poeLowPower true gives true, so the node
                // reports false.
                bool poeMetric;
                if (poePlus)
                    poeMetric = poeLowPowerFlag || poeLowPower;
                else
                    poeMetric = poeLowPowerFlag;

                node = new NodeStatus(Interface.Hal, Source.Hal, Info.PoeLowPower, !poeMetric, productionStatus);
                statusNodes.Add(node);

                // Recovery is read only during regular polls with the PMU not degraded;
                // ResetPoeFlags clears it through the same manager.
                if (!poeLowPowerFlag && !startPoe)
                    poeRecovered = m_PoeManager.HasPoePlusRecovered();

                node = new NodeStatus(Interface.Hal, Source.Hal, Info.PoeRecovered, poeRecovered, commStatus);
                statusNodes.Add(node);

                ok = productionStatus == Status.Valid;
            }
            catch (Exception ex)
            {
                Log.LogWarning(LoggerSource, "[GetPoeInfo] Getting POE info failed: " + ex, ex);
            }

            return ok;
        }

        /// <summary>
        /// Public fields of the PMU voltage and current structure whose names match an Info member
        /// become value nodes, each divided by 1000. Example: 3300 becomes 3.3. Platform, uptime
        /// and power-up readings are reported raw. A throw partway leaves the earlier nodes and
        /// adds a CommFail true node.
        /// </summary>
        private static bool GetPmuInfo(ref List<NodeClass> valueNodes, ref List<NodeClass> statusNodes)
        {
            bool ok = false;

            try
            {
                PmuMonitorController pmu = new PmuMonitorController();

                // Voltages and currents
                PmuMonitorVoltagesAndCurrents vAndC = pmu.GetVoltagesAndCurrents();
                Status status = Status.Valid;

                NodeClass node;
                foreach (FieldInfo fv in vAndC.GetType().GetFields())
                {
                    double value = Convert.ToDouble(fv.GetValue(vAndC)) / 1000;
                    if (Enum.TryParse(fv.Name, out Info valueInfo))
                    {
                        node = new NodeValue(Interface.Cmui, Source.Pmu, valueInfo, value, status);
                        valueNodes.Add(node);
                    }
                }

                // Platform
                PmuMonitorPlatformFlags platformFlags = pmu.GetPlatformFlags();
                node = new NodeStatus(Interface.Cmui, Source.Pmu, Info.PlatformMobile, platformFlags.Platform == (int)PmuPlatform.EDGE_MOBILE, status);
                statusNodes.Add(node);
                node = new NodeStatus(Interface.Cmui, Source.Pmu, Info.ProductionJumper, platformFlags.Jumper == (int)PmuJumper.ON, status);
                statusNodes.Add(node);
                node = new NodeValue(Interface.Cmui, Source.Pmu, Info.OscFreq, (double)platformFlags.HseClk, status);
                valueNodes.Add(node);


                // Uptime
                PmuMonitorUptime uptime = pmu.GetUptime();
                node = new NodeValue(Interface.Cmui, Source.Pmu, Info.Uptime, (double)uptime.Uptime, status);
                valueNodes.Add(node);


                // Power Up flags
                PmuMonitorPowerUpReason powerUpReason = pmu.GetPowerUpReason();
                node = new NodeValue(Interface.Cmui, Source.Pmu, Info.PowerGoodFail, (double)powerUpReason.PowerGoodFail, status);
                valueNodes.Add(node);

                node = new NodeValue(Interface.Cmui, Source.Pmu, Info.PowerFailReason, (double)powerUpReason.PowerFailReason, status);
                valueNodes.Add(node);

                node = new NodeValue(Interface.Cmui, Source.Pmu, Info.ResetFlags, (double)powerUpReason.ResetFlags, status);
                valueNodes.Add(node);


                // Communication check
                node = new NodeStatus(Interface.Cmui, Source.Pmu, Info.CommFail, false, status);
                statusNodes.Add(node);

                ok = true;
            }
            catch (Exception ex)
            {
                NodeClass node = new NodeStatus(Interface.Cmui, Source.Pmu, Info.CommFail, true, Status.Valid);
                statusNodes.Add(node);
                Log.LogWarning(LoggerSource, "[GetPmuInfo] Pmu communication is failing: " + ex, ex);
            }

            return ok;
        }

        /// <summary>
        /// Rate of a performance counter since the previous read: (raw minus baseline) divided by
        /// the seconds between them. Example: raw 12000, baseline 11400, 20 s apart gives 30 per
        /// second. On success the baseline moves to this read. On any exception the value is 0, the
        /// baseline is unchanged and the result is false. The baseline fields are shared by every
        /// counter name passed in.
        /// </summary>
        private bool GetPerfCounterDouble(string counterName, out double value)
        {
            bool ok = false;
            value = 0;

            try
            {
                TimeSpan now = s_stopwatch.Elapsed;
                long perfCnt;
                using (PerformanceCounter counter = GetTotalReadOnlyCounter(counterName))
                    perfCnt = counter.RawValue;
                value = (perfCnt - m_perfCountersResetValue) / (now - m_perfCountersResetTime).TotalSeconds;

                m_perfCountersResetTime = now;
                m_perfCountersResetValue = perfCnt;

                ok = true;
            }
            catch (Exception)
            {
            }
            return ok;
        }

        /// <summary>
        /// Opens the aggregate instance of the named counter in the category on the local machine,
        /// read-only; the caller disposes it.
        /// </summary>
        private static PerformanceCounter GetTotalReadOnlyCounter(string counterName)
        {
            return new PerformanceCounter
            {
                CategoryName = PerformanceCounterCategoryName,
                CounterName = counterName,
                MachineName = ".",
                ReadOnly = true,
                InstanceName = TotalInstanceName,
            };
        }
        #endregion

        #region private variables ----------------------------------------------
        /// <summary>
        /// Static, so all instances measure the throttle window and counter intervals on the same
        /// clock, started by the first constructor.
        /// </summary>
        private static Stopwatch s_stopwatch = new Stopwatch();
        /// <summary>
        /// Baseline driver counts subtracted from each new read; moved forward after each
        /// successful GetEvoDriverInfo.
        /// </summary>
        private GetCountsInfo m_cntrsResetValue;
        private TimeSpan m_countersResetTime;
        /// <summary>
        /// Time and raw value of the last performance-counter read, used as the baseline by
        /// GetPerfCounterDouble.
        /// </summary>
        private TimeSpan m_perfCountersResetTime;
        private long m_perfCountersResetValue;

        /// <summary>
        /// Minimum gap between full polls; GetAllInfo calls inside it are served from the backup
        /// lists.
        /// </summary>
        private static readonly TimeSpan s_MinimumMonitorInterval = TimeSpan.FromMilliseconds(100);

        /// <summary>
        /// Lists from the last full poll, shared by every instance and handed out as the same
        /// references.
        /// </summary>
        private static List<NodeClass> s_valueNodesBackup = null;
        private static List<NodeClass> s_statusNodesBackup = null;

        /// <summary>
        /// Shared by every instance and written without the lock, by SetPlateReaderRunning and by
        /// GetPlatereaderInfo.
        /// </summary>
        private static bool s_platereaderRunning = false;
        /// <summary>
        /// Guards the check-and-set of s_lastMonitorTime and the replacement of the backup lists.
        /// </summary>
        private static object s_countersLock = new object();

        private readonly PortalHelper m_portalHelper;

        /// <summary>
        /// Set only when the hardware configuration loads and names a context sensor; it gates
        /// every context-camera node.
        /// </summary>
        private readonly bool m_hasContextCamera;

        private readonly PoeManager m_PoeManager;

        /// <summary>
        /// Time of the last full poll on s_stopwatch, set when a poll starts rather than when it
        /// finishes.
        /// </summary>
        private static TimeSpan s_lastMonitorTime;
        #endregion
    }
}
