/*
 * Base client contract that IBladeRunnerHalClient extends. It covers connection, relays, auxiliary
 * inputs, status LEDs, frame rate, illuminator limits, watchdog and health monitor, firmware and
 * monitor data, and reboot control.
 */
using System;

namespace Lantedor.Sharp.Hal
{
    using global::Lantedor.Sharp.Hal.Io;

    public interface IHalClient : IDisposable
    {
        Lantedor.Sharp.Hal.Io.CommandManager.IllumIDType IllumId { get; }
        bool StatusPlatereader { get; set; }

        void CancelHoldReboot(string requesterName);
        void Connect(int timeout);
        string[] GetAuxInputNames();
        bool[] GetAuxInputStates();
        bool GetButtonStatus();
        string[] GetCameraSerialNumbers();
        bool GetEnableHealthMonitor();
        bool GetEnableWatchdog();
        string[] GetFirmwareVersions(int formatNumber);
        double GetFrameRate();
        string GetHalServiceVersion();
        double GetIlluminatorConsecutivePulsesSumDurationsMax();
        /// <summary>
        /// These are the parameterless forms of the illuminator limits; IBladeRunnerHalClient
        /// declares overloads of both that take a uint camera index.
        /// </summary>
        double GetIlluminatorPulseDurationMax();
        Lantedor.Sharp.Hal.Io.CommandManager.LedDisplay GetLedStatus();
        string[] GetMonitorData(int formatNumber);
        bool GetRelay(uint relaynumber);
        bool[] GetRelays();
        string[] GetRelaysNames();
        bool GetStatusLedCovertMode(uint camera);
        bool GetStatusLedFocusMode();
        bool GetStatusLedUpdateMode();
        /// <summary>
        /// HoldReboot, CancelHoldReboot and Reboot each take a requester name string, and only
        /// HoldReboot also takes a timeout.
        /// </summary>
        void HoldReboot(string requesterName, uint timeout);
        void Reboot(string requesterName);
        void SetEnableHealthMonitor(bool healthMonMode);
        void SetEnableWatchdog(bool watchdogMode);
        string SetEvoInterfaceInfo(Lantedor.Sharp.Hal.Io.EvoInterfaceInfoClass evoInterfaceInfo);
        /// <summary>
        /// Unlike the other setters here, it returns a double, the same type that GetFrameRate
        /// reads.
        /// </summary>
        double SetFrameRate(double frameRate);
        void SetRelay(uint relay, bool state);
        void SetStatusLedCovertMode(uint camera, bool covertMode);
        void SetStatusLedFocusMode(bool focusMode);
        void SetStatusLedUpdateMode(bool updateMode);
        string StartCameraLocate(int cameraNumber, int locateTime);
    }
}
