namespace Lantedor.Sharp.Hal.BladeRunner
{
    using global::Lantedor.Sharp.Hal.Factory;
    using System;

    public interface IBladeRunnerHalClient : IHalClient, IDisposable
    {
        event EventHandler<InputEventArgs> InputEvent;
        event EventHandler<GnssEventArgs> GnssEvent;
        event EventHandler<WheelTickEventArgs> WheelTickEvent;
        event EventHandler<HardwareChangeEventArgs> HardwareChangeEvent;
        event EventHandler<HardwareErrorEventArgs> HardwareErrorEvent;
        event EventHandler<JoystickEventArgs> JoystickEvent;

        double WheelTickEventPeriod { get; set; }
        double GnssEventPeriod { get; set; }
        double InputEventPeriod { get; set; }
        double HardwareEventPeriod { get; set; }
        double LowLevelEventPeriod { get; set; }
        double JoystickEventPeriod { get; set; }

        string[] GetIpAddresses();

        string[] GetSystemStatus();

        /// <summary>
        /// This command allows to get the current illumination pulse duration limit while waiting for the
        /// exposure to the image sensor.
        /// </summary>
        /// <param name="cameraIndex">camera index</param>
        /// <returns>Illuminator Pulse Duration Max (sec.)</returns>
        double GetIlluminatorPulseDurationMax(uint cameraIndex);

        /// <summary>
        /// This command allows to get the current illumination pulse duration limit for the sum of all illumination durations while
        /// waiting for the exposure to the image sensor.
        /// </summary>
        /// <param name="cameraIndex">camera index</param>
        /// <returns>The sum of all the illumination pulse durations (sec.)</returns>
        double GetIlluminatorConsecutivePulsesSumDurationsMax(uint cameraIndex);

        PsuDisplayMenuItem GetPsuDisplayMenuItem(uint menuLevel1, uint menuLevel2, uint menuLevel3);

        void SetPsuDisplayMenuItem(PsuDisplayMenuItem item);

        PsuDisplayMenuItem GetSelectePsuDisplayMenuItem();

        void SetSelectePsuDisplayMenuItem(int menuLevel1,int menuLevel2,int menuLevel3);

        void SetCurrentTime(DateTimeOffset dateTimeOffset);
        
        DateTimeOffset GetCurrentTime();

        /// <summary>
        /// Sets the time correction.
        /// </summary>
        /// <param name="timeSpan">Amount of time to correct from the current system time</param>
        bool SetTimeCorrection(TimeSpan timeSpan);
        
        TimeSpan GetTimeCorrection();
        
        void SetTimeSource(TimeSource timeSource);
        
        TimeSource GetTimeSource();

        string[] GetAccessoryConnectivity();

        ResourceRequestResult SetAccessoryConnectivity(ComponentLocation componentLocation, HalResourceType resourceType, int numberOfLanes, BladeSlot cpuSlot);

        void Shutdown(ComponentLocation componentLocation, TimeSpan shutdownDelay, TimeSpan shutdownTime);

        void SetCalibrationData(uint camera, byte[] data);

        byte[] GetCalibrationData(uint camera);

    }
}
