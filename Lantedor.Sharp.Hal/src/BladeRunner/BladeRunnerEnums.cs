/*
 * Enumerations for blade components, racks, slots, device positions, shared bus resources, and
 * hardware change and status values. BladeSlot and HalResourceType are parameter types of the
 * client's SetAccessoryConnectivity call.
 */
namespace Lantedor.Sharp.Hal.BladeRunner
{
    public enum BladeComponent
    {
        All,
        AP_CPU,
        LPR_uC,
        PSU_uC,
        CAM_uC,
        NAV_uC,
        POE_uC,
        COM_uC,
        // The I/O board, as the emulator (Sharp.Hal.Emulator) lists it.
        IoBoard
    }

    public enum BladeRack
    {
        Master,
        Slave_1
    }

    /// <summary>
    /// Each slot is its own single bit, from 0x01 to 0x40. RACK (0x7FFF) and ALL (0xFFFF) both
    /// cover every one of these bits, and BACK | IO gives 0x41.
    /// </summary>
    public enum BladeSlot
    {
        ALL = 0xFFFF,
        RACK = 0x7FFF,
        BACK = 0x01,
        LPR_1 = 0x02,
        LPR_2 = 0x04,
        ACC_1 = 0x08,
        ACC_2 = 0x10,
        ACC_3 = 0x20,
        IO = 0x40
    }

    public enum DevicePosition
    {
        Internal = 0,
        External_1 = 1,
        External_2 = 2,
        External_3 = 3,
        External_4 = 4
    }

    public enum HalResourceType
    {
        ResourceTypePCIe = 0,
        ResourceTypeSATA = 1,
        ResourceTypeUSB3 = 2,
        ResourceTypeUSB2 = 3,
        // No shared resource (the emulator's I/O board accessory).
        None = -1
    }

    public enum HardwareChangeType
    {
        NotChanged,
        Changed,
        Added,
        Removed
    }

    /// <summary>
    /// Members take implicit values, from NotPresent as 0 to Normal as 10.
    /// </summary>
    public enum HardwareStatusType
    {
        NotPresent,
        OvertempFail,
        PowerOff,
        PowerFail,
        HardwareFail,
        SoftwareFail,
        NonCriticalFail,
        Updating,
        ShuttingDown,
        Starting,
        Normal
    }
}
