/*
 * Describes real SharpV hardware. Everything except a plate-reader restart is allowed, and cameras
 * are never forced into simulation. The factory falls back to it when neither a virtual machine
 * nor a workstation is detected.
 */
namespace Sharp.Hal.Emulator
{
    public class SharpEvoHardwareAbstraction : HardwareAbstraction, IHardwareAbstraction
    {
        public bool CanReboot => true;

        public bool CanRestartPlateReader => false;

        public bool CanUpdateClock => true;

        public bool CanUpdateFirmware => true;

        public bool CanUpdateNetworkSettings => true;

        public bool ForceSimulatedCameras { get; private set; }

        public string Kind => "Real SharpV";

        public SharpEvoHardwareAbstraction()
        {
            ForceSimulatedCameras = false;
        }
    }
}
