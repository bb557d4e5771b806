/*
 * Chooses and caches the process-wide hardware description on first access. A detected virtual
 * machine wins over the workstation check, and anything else is treated as real SharpV hardware.
 * Later reads return the same instance without detecting again.
 */
using System.Management;

namespace Sharp.Hal.Emulator
{
    public static class HardwareAbstractionFactory
    {
        private static IHardwareAbstraction s_hardwareAbstraction;

        public static IHardwareAbstraction Current
        {
            get
            {
                if (s_hardwareAbstraction == null)
                {
                    if (HardwareAbstractionHelper.IsRunningOnVirtualMachine())
                        s_hardwareAbstraction = new VmHardwareAbstraction();
                    else if (HardwareAbstractionHelper.IsRunningOnWorkstation())
                        s_hardwareAbstraction = new WorkstationHardwareAbstraction();
                    else
                        s_hardwareAbstraction = new SharpEvoHardwareAbstraction();
                }

                return s_hardwareAbstraction;
            }
        }
    }
}
