/*
 * Shared vocabulary for talking to the CMU and PMU controllers: enums that name hardware states,
 * I/O points, fault bits and illuminator IDs, and fixed-layout structs that mirror payloads byte
 * for byte. The message classes in the Messages namespace fill these structs from raw replies, or
 * serialise them into outgoing payloads. Each struct's field order and size must therefore match
 * the bytes on the wire. Where a reply class declares a PayloadSize, it equals the packed size of
 * the struct it decodes. Two interfaces describe iris movement and GPIO state access for callers.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace CmuInterfaceControl {
    public enum IlluminatorType : int {
        Lpr,
        Context
    }

    public enum IlluminatorState : int {
        Off,
        On,
    }

    /// <summary>
    /// Numbers follow declaration order from Off = 0 to UserInfo = 11, so inserting a member shifts
    /// the value of every later one.
    /// </summary>
    public enum LedState : int {
        Off,
        NormalBlink,
        NetInit,
        IllumFault,
        ThermShut,
        PowerFault,
        SoftwareFault,
        Corrupt,

        Locate,

        UserError,
        UserWarning,
        UserInfo,
    }



    public enum LensType : int {
        Lpr,
        Context,
    }

    public interface ILensController {
        Task<bool> MoveIrisAsync(int steps);
    }

    /// <summary>
    /// Packed to 5 bytes: two version bytes, a 16-bit build number, then one flag byte, the size
    /// PmuFirmwareVersionReply expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PmuFirmwareVersion {
        public readonly byte MajorRunning;
        public readonly byte MinorRunning;
        public readonly ushort BuildRunning;
        public readonly byte Unstable;
    }

    /// <summary>
    /// Five single-byte fields give 5 bytes with no padding even without an explicit layout,
    /// matching PmuFirmwareBootVersionReply.PayloadSize.
    /// </summary>
    public struct PmuFirmwareBootVersion {
        public readonly byte RunningFirmware;
        public readonly byte MajorFactory;
        public readonly byte MinorFactory;
        public readonly byte MajorBoot;
        public readonly byte MinorBoot;
    }

    /// <summary>
    /// Eight 16-bit readings, 16 bytes in all; field order fixes which 2-byte slot of the reply
    /// each reading is taken from.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MonitorVoltagesAndCurrents {
        public readonly UInt16 LedString1Current;
        public readonly UInt16 LedString2Current;
        public readonly UInt16 SystemInputCurrent;
        public readonly UInt16 LprLedString1SupplyVoltage;
        public readonly UInt16 LprLedString2SupplyVoltage;
        public readonly UInt16 ContextLedStringSupplyVoltage;
        public readonly UInt16 LprLedString1CathodeVoltage;
        public readonly UInt16 LprLedString2CathodeVoltage;
    }

    /// <summary>
    /// Twenty 16-bit fields give the 40 bytes PmuMonitorGetVoltagesAndCurrentsReply expects; moving
    /// a field changes which reading lands in it.
    /// </summary>
    public struct PmuMonitorVoltagesAndCurrents {
        public readonly UInt16 ImonAvgMinute;
        public readonly UInt16 ImonAvg500ms;
        public readonly UInt16 ImonAvgMaxMinute;
        public readonly UInt16 ImonMinMinute;
        public readonly UInt16 ImonMaxMinute;
        public readonly UInt16 ImonInstant;
        public readonly UInt16 SupplyVBat; //in mV
        public readonly UInt16 Supply12v0psVoltage; //in mV
        public readonly UInt16 Supply3v3aVoltage; //in mV
        public readonly UInt16 Supply5v0aVoltage; //in mV
        public readonly UInt16 Supply1v0aVoltage; //in mV
        public readonly UInt16 Supply1v8aVoltage; //in mV
        public readonly UInt16 Supply1v0fVoltage; //in mV
        public readonly UInt16 Supply1v2fVoltage; //in mV
        public readonly UInt16 Supply2v5fVoltage; //in mV
        public readonly UInt16 SupplyVddqVoltage; //in mV
        public readonly UInt16 SupplyVcoreVoltage; //in mV
        public readonly UInt16 SupplyVgfxVoltage; //with new HW this is connected to Vor3 and value has to be ignored by FW
        public readonly UInt16 Supply1v05sVoltage; //in mV
        public readonly UInt16 Supply1v5sVoltage; //in mV
    }

    /// <summary>
    /// Three signed 16-bit values, 6 bytes; because they are signed, readings below zero work, e.g.
    /// -512 is -2 C.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MonitorTemperatures {
        /// <summary>
        /// Value is in C * 256; ie 418 = 1.6328 C
        /// </summary>
        public readonly Int16 Board;

        /// <summary>
        /// Value is in C * 256; ie 418 = 1.6328 C
        /// </summary>
        public readonly Int16 LprLens;

        /// <summary>
        /// Value is in C * 256; ie 418 = 1.6328 C
        /// </summary>
        public readonly Int16 ContextLens;
    }

    public enum HumiditySensorType : int {
        Temperature = 0,
        Humidity = 1,
    }

    public enum IoState : byte {
        Inactive = 0,
        Active = 1,
    }

    /// <summary>
    /// Inputs take 0x00 and 0x01, outputs 0x10 to 0x12 (Dout1 and DoutBiosWriteEnable count on from
    /// 0x10), and the button 0x20.
    /// </summary>
    public enum IoType : byte {
        Din0,
        Din1,

        Dout0 = 0x10,
        Dout1,
        DoutBiosWriteEnable,

        Button = 0x20,
    }

    public enum IoTriggerState : byte {
        Inactive = 0,
        Active = 1,
    }

    /// <summary>
    /// Bits combine; a raw value of 0x0006 reads as Thermal | Power.
    /// </summary>
    [Flags]
    public enum MonitorFaultFlags : int {
        Illuminator = 0x0001,
        Thermal = 0x0002,
        Power = 0x0004,
        Debug = 0x0008,
        Software = 0x0010,
        Failsafe = 0x0020,
    }

    public enum CmuBootPins : int {
        None,
        Boot0,
        Reset,
    }

    public enum HeaterState : int {
        Off,
        On,
    }

    public enum McuTarget : int {
        Cmu = 0,
        Pmu = 1,
    }

    /// <summary>
    /// Packed to 32 bytes: a 2-byte magic number, four single bytes, a 2-byte hold time and 24
    /// inline bytes of HalData. PmuSetHalStorageMessage sends this layout and PmuGetHalStorageReply
    /// reads it back.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PmuHalStorage {
        public UInt16 MagicNumber;
        public Byte strucVersion;
        public Byte LastRebootAction;
        public Byte RebootNumber;
        public Byte NotUsed;
        public UInt16 HoldRebootTime;
        /// <summary>
        /// ByValArray makes the marshaller place the array inline as exactly 24 bytes rather than
        /// as a reference.
        /// </summary>
        [MarshalAsAttribute(UnmanagedType.ByValArray, SizeConst = 24)]
        public Byte[] HalData;
    }

    public struct PmuKeepalive {
        public byte OnOff;
    }

    public struct PmuLed {
        public byte OnOff;
    }

    /// <summary>
    /// Packed to 11 bytes (1 + 1 + 4 + 4 + 1). Without Pack = 1 the UInt32 fields would be aligned
    /// to 4 bytes and the layout would grow past what PmuMonitorGetPlatformFlagsReply expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PmuMonitorPlatformFlags {
        public readonly byte Platform;
        public readonly byte PoeClass;
        public readonly UInt32 HseClk;
        public readonly UInt32 SysClk;
        public readonly byte Jumper;
    }

    public struct PmuMonitorUptime {
        public readonly UInt32 Uptime;

    }

    public struct PmuMonitorPowerUp {
        public readonly UInt32 PowerUpInfo;
    }

    public struct PmuRestartDelay {
        public UInt16 RestartDelay;
    }

    public interface IGpioController {
        event EventHandler StateChanged;

        IoState GetState(IoType io);
        void SetState(IoType io, IoState state);
    }

    /// <summary>
    /// Values are neither in numeric order nor contiguous; a raw number with no member still casts
    /// to IllumId without error but matches none of these names.
    /// </summary>
    public enum IllumId : int
    {
        NoneInstalled = 0,
        Wavelength850nmShortRange = 17,
        Wavelength850nmLongRange = 18,
        Wavelength740nmShortRange = 3,
        Wavelength740nmLongRange = 20,
        Wavelength590nmShortRange = 5,
        Wavelength590nmLongRange = 6,
        Wavelength940nmShortRange = 23,
        Wavelength940nmLongRange = 24,
        InvalidId = 32,
    }

    /// <summary>
    /// Bits combine; for example 0x0081 is Led1Short together with LprRunning. Bits 0x0010 to
    /// 0x0040 have no member.
    /// </summary>
    [Flags]
    public enum IlluminatorStatusFlags : int
    {
        Led1Short = 0x0001,
        Led2Short = 0x0002,
        Led1Voltage = 0x0004,
        Led2Voltage = 0x0008,
        LprRunning = 0x0080,
        ContextRunning = 0x0100,
        BadId = 0x0200,
        NoExposurePulse = 0x0400,
        Weak1Current = 0x0800,
        Weak2Current = 0x1000,
        LprExposureLength = 0x2000,
    }

    [Flags]
    public enum IlluminatorFrameRate : int
    {
        /// <summary>
        /// 30 Hz is the zero value, so a default-initialised field reads as FrameRate30Hz.
        /// </summary>
        FrameRate30Hz = 0x00000000,   // 30 Hz
        FrameRate25Hz = 0x00000001,   // 25 Hz
        FrameRate22_5Hz = 0x00000002, // 22.5 Hz
    }
}
