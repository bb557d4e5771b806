/*
 * Describes a workstation. Only a plate-reader restart is allowed, reboot, clock, firmware and
 * network changes are all refused, and cameras are always simulated.
 */
namespace Sharp.Hal.Emulator
{
    public class WorkstationHardwareAbstraction : HardwareAbstraction, IHardwareAbstraction
    {
        public bool CanReboot => false;

        public bool CanRestartPlateReader => true;

        public bool CanUpdateClock => false;

        public bool CanUpdateFirmware => false;

        public bool CanUpdateNetworkSettings => false;

        public bool ForceSimulatedCameras { get; private set; }

        public string Kind => "Workstation";

        public WorkstationHardwareAbstraction()
        {
            ForceSimulatedCameras = true;
        }
    }
}
