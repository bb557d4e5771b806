/*
 * Describes a virtual machine. Reboot, plate-reader restart, clock and network changes are
 * allowed, firmware updates are not, and cameras are always simulated.
 */
namespace Sharp.Hal.Emulator
{
    public class VmHardwareAbstraction : HardwareAbstraction, IHardwareAbstraction
    {
        public bool CanReboot => true;

        public bool CanRestartPlateReader => true;

        public bool CanUpdateClock => true;

        public bool CanUpdateFirmware => false;

        public bool CanUpdateNetworkSettings => true;

        public bool ForceSimulatedCameras { get; private set; }

        public string Kind => "Virtual Machine";

        public VmHardwareAbstraction()
        {
            ForceSimulatedCameras = true;
        }
    }
}
