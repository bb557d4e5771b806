/*
 * The core of the HAL service that Server delegates to. It owns the helpers (PoE manager, health
 * monitor, check engine, actions, status LED modes), runs the timer loop (shutdown hold/requests,
 * action holds, locate countdown, the health monitor every HealthMonitorPeriodInSeconds) and
 * refreshes the PMU watchdog every WatchdogTimerRefreshFreq ms while it is enabled. At start the
 * loop reads the startup information (this starts the PoE+ LLDP agent) and checks the versions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using CmuInterfaceControl;
using static Lantedor.Sharp.Hal.Io.CommandManager;

namespace Lantedor.Sharp.Hal
{
    public class SharpEvo : IDisposable
    {
        private const string LoggerSource = "Sharp HAL";
        private const string LoggerVerboseSource = "Sharp HAL (Verbose)";
        private const int TimerPeriodInMs = 1000;
        private const int HealthMonitorPeriodInSeconds = 10;

        private readonly PoeManager m_poeManager;
        private readonly MonitorHelper m_monitorHelper;
        private readonly CheckEngineHelper m_checkEngine;
        private readonly ActionsHelper m_actionsHelper;
        private readonly LedModes m_ledModes;
        private readonly Timer m_watchdogTimer;
        private readonly Thread m_timerThread;
        private readonly ManualResetEvent m_stop = new ManualResetEvent(false);
        private readonly object m_lock = new object();

        private volatile bool m_watchdogEnabled;
        private volatile bool m_healthMonitorEnabled = true;
        private bool m_versionsHardwareFail;
        private int m_locateRemainingSeconds;

        public SharpEvo()
        {
            m_poeManager = new PoeManager();
            m_monitorHelper = new MonitorHelper(m_poeManager);
            m_checkEngine = new CheckEngineHelper();
            // The production jumper blocks the restarts of the health monitor.
            m_actionsHelper = new ActionsHelper(!m_monitorHelper.GetPmuFlagJumper(), m_poeManager);
            m_ledModes = new LedModes();
            m_ledModes.SetLedMode(LedMode.HalStarted, true);

            try
            {
                m_watchdogEnabled = new PmuKeepaliveController().GetKeepaliveStatus().OnOff != 0;
            }
            catch (Exception ex)
            {
                Log.LogWarning(LoggerSource, "[SharpEvo] Pmu communication is failing: " + ex, ex);
            }
            int refresh = ServerSettings.Default.WatchdogTimerRefreshFreq;
            m_watchdogTimer = new Timer(RefreshWatchdog, null, refresh, refresh);

            m_timerThread = new Thread(TimerLoop) { IsBackground = true, Name = "SharpEvo timer" };
            m_timerThread.Start();
        }

        #region Status LED
        public bool StatusLedCovertMode
        {
            get { return GetLedMode(LedMode.CovertMode); }
            set { m_ledModes.SetLedMode(LedMode.CovertMode, value); }
        }

        public bool StatusLedFocusMode
        {
            get { return GetLedMode(LedMode.FocusMode); }
            set { m_ledModes.SetLedMode(LedMode.FocusMode, value); }
        }

        public void SetStatusLedUpdateMode(bool enable)
        {
            m_ledModes.SetLedMode(LedMode.Updating, enable);
        }

        public bool GetStatusLedUpdateMode()
        {
            return GetLedMode(LedMode.Updating);
        }

        public LedDisplay GetLedDisplayStatus()
        {
            return m_ledModes.GetLedDisplayFromMode();
        }

        public bool StartLocate(ushort locateTimeInSeconds)
        {
            lock (m_lock)
            {
                m_locateRemainingSeconds = locateTimeInSeconds;
            }
            return m_ledModes.SetLedMode(LedMode.Locating, locateTimeInSeconds > 0);
        }

        private bool GetLedMode(LedMode ledMode)
        {
            m_ledModes.GetLedMode(ledMode, out bool status);
            return status;
        }
        #endregion

        #region Plate reader and health monitor
        public bool GetPlateReaderRunning()
        {
            return StatusLedManager.GetPlatereaderRunning();
        }

        public void SetPlateReaderRunning(bool running)
        {
            m_monitorHelper.SetPlateReaderRunning(running);
            m_ledModes.SetLedMode(LedMode.PlatereaderRunning, running);
        }

        public void SetHealthMonitorMode(bool enable)
        {
            m_healthMonitorEnabled = enable;
        }

        public bool GetHealthMonitorMode()
        {
            return m_healthMonitorEnabled;
        }

        public List<NodeClass> GetMonitorList()
        {
            m_monitorHelper.GetAllInfo(out List<NodeClass> valueNodes, out List<NodeClass> statusNodes);
            return valueNodes.Concat(statusNodes).ToList();
        }

        /// <summary>The versions of the unit; filterOnlyModule keeps those of the camera module's boards and chips (no OS driver, BIOS or HAL).</summary>
        public List<NodeClass> GetVersionsList(bool filterOnlyModule)
        {
            var versions = DiscoveryHelper.GetVersionsList(false);
            return filterOnlyModule ? versions.Where(x => x.Interf != Interface.System && x.Interf != Interface.Hal).ToList() : versions;
        }
        #endregion

        #region Watchdog
        public void SetEnableWatchdog(bool enable)
        {
            m_watchdogEnabled = enable;
            new PmuKeepaliveController().SetKeepaliveStatus(new PmuKeepalive { OnOff = (byte)(enable ? 1 : 0) });
        }

        public bool GetEnableWatchdog()
        {
            return new PmuKeepaliveController().GetKeepaliveStatus().OnOff != 0;
        }

        private void RefreshWatchdog(object state)
        {
            if (!m_watchdogEnabled)
            {
                return;
            }
            try
            {
                new PmuKeepaliveController().SetKeepaliveStatus(new PmuKeepalive { OnOff = 1 });
            }
            catch (Exception ex)
            {
                Log.LogWarning(LoggerSource, "[RefreshWatchdog] Pmu communication is failing: " + ex, ex);
            }
        }
        #endregion

        #region CMU
        public string GetIllumId()
        {
            return ((int)new IlluminatorController().GetIllumId()).ToString();
        }

        public bool[] GetAuxInputStates()
        {
            bool[] inputs = GpioHelper.GetInputsStatus(out Status status);
            return status == Status.Valid ? inputs : null;
        }

        public bool GetButtonStatus()
        {
            return GpioHelper.GetButtonStatus(out Status status);
        }

        public void SetRelay(uint relay, bool state)
        {
            GpioHelper.SetRelayStatus(relay, state);
        }

        public bool GetRelay(uint relay)
        {
            return GpioHelper.GetRelayStatus(relay, out Status status);
        }

        public bool[] GetRelays()
        {
            return GpioHelper.GetRelaysStatus(out Status status);
        }

        public void SetBiosWriteEnable(bool enable)
        {
            GpioHelper.SetBiosWriteEnable(enable);
        }

        public bool GetBiosWriteEnable()
        {
            return GpioHelper.GetBiosWriteEnable(out Status status);
        }

        /// <summary>Sets the illuminators' expected frame rate nearest to the one asked and returns it.</summary>
        public double SetFrameRate(double frameRate)
        {
            var controller = new IlluminatorController();
            var nearest = controller.DictFrameRate.OrderBy(x => Math.Abs(x.Value - frameRate)).First();
            controller.SetExpectedFrameRate(nearest.Key);
            return nearest.Value;
        }

        public double GetFrameRate()
        {
            var controller = new IlluminatorController();
            return controller.DictFrameRate[controller.GetExpectedFrameRate()];
        }

        public double GetIlluminatorPulseDurationMax()
        {
            return new IlluminatorController().GetIlluminatorPulseDurationMax();
        }

        public double GetIlluminatorConsecutivePulsesSumDurationsMax()
        {
            return new IlluminatorController().GetIlluminatorConsecutivePulsesSumDurationsMax();
        }
        #endregion

        #region Timer loop
        private void TimerLoop()
        {
            try
            {
                Startup();
            }
            catch (Exception ex)
            {
                Log.LogWarning(LoggerSource, "[SharpEvo] Startup checks failed: " + ex, ex);
            }

            var stopwatch = Stopwatch.StartNew();
            int lastSecond = 0;
            int nextHealthCheck = HealthMonitorPeriodInSeconds;
            while (!m_stop.WaitOne(TimerPeriodInMs))
            {
                try
                {
                    int now = (int)stopwatch.Elapsed.TotalSeconds;
                    int elapsedSeconds = now - lastSecond;
                    if (elapsedSeconds <= 0)
                    {
                        continue;
                    }
                    lastSecond = now;

                    ShutdownHelper.TimerEntryPoint(elapsedSeconds);
                    m_actionsHelper.TimerEntryPoint(elapsedSeconds);
                    CountDownLocate(elapsedSeconds);

                    if (m_healthMonitorEnabled && now >= nextHealthCheck)
                    {
                        nextHealthCheck = now + HealthMonitorPeriodInSeconds;
                        RunHealthMonitor();
                    }
                }
                catch (Exception ex)
                {
                    Log.LogWarning(LoggerSource, "[SharpEvo] Timer loop: " + ex, ex);
                }
            }
        }

        private void Startup()
        {
            m_monitorHelper.GetStartupInfo(out List<NodeClass> valueNodes, out List<NodeClass> statusNodes);

            var versions = DiscoveryHelper.GetVersionsList(true);
            if (m_checkEngine.CheckVersions(versions, out List<NodeLimitClass> failing, out FailAction failAction, out bool hardwareFail, out bool systemOk))
            {
                NodeLimitClass.PrintNodesCheck(versions, failing, true, Environment.NewLine);
            }
            m_versionsHardwareFail = hardwareFail;
        }

        private void CountDownLocate(int elapsedSeconds)
        {
            bool locateEnded = false;
            lock (m_lock)
            {
                if (m_locateRemainingSeconds > 0)
                {
                    m_locateRemainingSeconds = Math.Max(0, m_locateRemainingSeconds - elapsedSeconds);
                    locateEnded = m_locateRemainingSeconds == 0;
                }
            }
            if (locateEnded)
            {
                m_ledModes.SetLedMode(LedMode.Locating, false);
            }
        }

        private void RunHealthMonitor()
        {
            m_monitorHelper.GetAllInfo(out List<NodeClass> valueNodes, out List<NodeClass> statusNodes);
            var nodes = valueNodes.Concat(statusNodes).ToList();

            if (m_checkEngine.CheckEngine(nodes, out List<NodeLimitClass> failing, out FailAction failAction,
                out bool overtempFail, out bool poeFail, out bool hardwareFail, out bool platereaderFail, out bool nonCriticalFail, out bool systemOk))
            {
                NodeLimitClass.PrintNodesCheck(nodes, failing, true, Environment.NewLine);
            }

            SetLedModeIfChanged(LedMode.OvertempFail, overtempFail);
            SetLedModeIfChanged(LedMode.PoePlusFail, poeFail);
            SetLedModeIfChanged(LedMode.HardwareFail, hardwareFail || m_versionsHardwareFail);
            SetLedModeIfChanged(LedMode.PlatereaderFail, platereaderFail);
            SetLedModeIfChanged(LedMode.NonCriticalFail, nonCriticalFail);

            m_actionsHelper.RunAction(systemOk ? FailAction.SetSystemOk : failAction);
            if (failAction == FailAction.RecoverPlatereader)
            {
                m_monitorHelper.ResetPoeFlags();
            }
        }

        private void SetLedModeIfChanged(LedMode ledMode, bool status)
        {
            if (GetLedMode(ledMode) != status)
            {
                m_ledModes.SetLedMode(ledMode, status);
            }
        }
        #endregion

        public void Dispose()
        {
            m_stop.Set();
            m_watchdogTimer.Dispose();
            if (!m_timerThread.Join(5000))
            {
                Log.LogWarning(LoggerSource, "[SharpEvo] Timer loop did not stop in time.");
            }
            m_poeManager.Dispose();
        }
    }
}
