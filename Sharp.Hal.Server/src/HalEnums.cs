/*
 * The value types of the HAL service: the node naming of the health monitor (Interface_Source_Info),
 * the status of a reading, the actions the health monitor may take (the value is the priority:
 * the lowest runs first, NoAction last), the LED modes (the names of LedModes' properties), the
 * log levels of a limit and the PMU platform flag values.
 */
namespace Lantedor.Sharp.Hal
{
    public enum Status
    {
        Valid,
        NotValid,
        NotKnown,
        NotResponsive,
        NotRunning
    }

    public enum Interface
    {
        None,
        Cmui,
        Evoi,
        FpgaMon,
        Hal,
        PerfCounter,
        QuaneVikDrvr,
        System
    }

    public enum Source
    {
        None,
        Bios,
        Cmu,
        CmuDrvr,
        Cpu,
        CtxCam,
        Eth,
        Fpga,
        FpgaFlashDrvr,
        Hal,
        LprCam,
        Platereader,
        Pmu,
        Poe,
        Portal,
        QuaneVikDrvr,
        WinPCap
    }

    public enum Info
    {
        None,
        // Versions
        FirmVersion,
        RunningFirmVersion,
        FactFirmVersion,
        BootVersion,
        PcbVersion,
        CmosVersion,
        // CMU
        LedString1Current,
        LedString2Current,
        SystemInputCurrent,
        LprLedString1SupplyVoltage,
        LprLedString2SupplyVoltage,
        ContextLedStringSupplyVoltage,
        LprLedString1CathodeVoltage,
        LprLedString2CathodeVoltage,
        BoardTemp,
        BoardTemp2,
        Humidity,
        HumiditySensor,
        IllumId,
        IllumFail,
        FailSafeButton,
        SystemFaults,
        LprExposureLen,
        // PMU (the fields of PmuMonitorVoltagesAndCurrents)
        ImonAvgMinute,
        ImonAvg500ms,
        ImonAvgMaxMinute,
        ImonMinMinute,
        ImonMaxMinute,
        ImonInstant,
        SupplyVBat,
        Supply12v0psVoltage,
        Supply3v3aVoltage,
        Supply5v0aVoltage,
        Supply1v0aVoltage,
        Supply1v8aVoltage,
        Supply1v0fVoltage,
        Supply1v2fVoltage,
        Supply2v5fVoltage,
        SupplyVddqVoltage,
        SupplyVcoreVoltage,
        SupplyVgfxVoltage,
        Supply1v05sVoltage,
        Supply1v5sVoltage,
        PlatformMobile,
        ProductionJumper,
        OscFreq,
        Uptime,
        PowerGoodFail,
        PowerFailReason,
        ResetFlags,
        // PoE
        PoeLowPower,
        PoeClassSupported,
        PoeRecovered,
        // FPGA (the names of FpgaMonitoring.FaultFlags)
        DieTemp,
        Ddr3CalibNotComplete,
        Ddr3PllNotLocked,
        CmosPllNotLocked,
        PciePllNotLocked,
        DmaError,
        PcieErrors,
        CtxSplitterError,
        DeltaTExposure,
        DeltaTMinExposure,
        DeltaTMaxExposure,
        // FPGA driver (the fields of DriverAdapter.GetCountsInfo)
        DmaXferPairs,
        DmaFillWarn,
        VdmaLprErr,
        VdmaCtxYErr,
        VdmaCtxUVErr,
        VdmaCtxMetaErr,
        UserOverruns,
        SeqFrmAct,
        CdmaSgErr,
        VdmaFrames,
        FrameRate,
        // Cameras
        WrongPcbLprSocket,
        WrongPcbCtxSocket,
        // System
        LinkDown,
        LinkSpeed,
        CommFail,
        NotRunning,
        RequestTime
    }

    public enum FailAction
    {
        Shutdown10Min,
        RetryRestart,
        ShutdownPlatereader10Min,
        RecoverNetwork,
        RecoverPlatereader,
        ShutdownPlatereader,
        RestartPlatereader,
        RecoverCmu,
        RecoverPmu,
        ResyncCmos,
        RecoverIlluminator,
        FactoryDefault,
        EnableIlluminator,
        RemoveCheck,
        SetSystemOk,
        ReinstallPerfCounters,
        DeglazingMode,
        NoAction
    }

    public enum LedMode
    {
        None,
        OvertempFail,
        PoePlusFail,
        HardwareFail,
        PlatereaderFail,
        NonCriticalFail,
        Updating,
        Locating,
        FocusMode,
        CovertMode,
        PlatereaderRunning,
        HalStarted
    }

    public enum LogLevel
    {
        None,
        Debug,
        Info,
        InfoWarning,
        Warning,
        Error
    }

    public enum PmuJumper
    {
        OFF = 0,
        ON = 1
    }

    public enum PmuPlatform
    {
        EDGE = 0,
        EDGE_MOBILE = 1
    }

    public enum PmuPoePowerClass
    {
        NORMAL = 0,
        DEGRADED = 1
    }
}
