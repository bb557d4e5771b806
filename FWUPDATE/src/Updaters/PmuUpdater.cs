using CmuInterfaceControl;

namespace Lantedor.Sharp.Firmware.Updaters
{
    /// <summary>
    /// Updater for the Lantedor SharpV PMU
    /// </summary>
    /// <inheritdoc cref="IComponentUpdater" />
    internal class PmuUpdater : StBaseUpdater
    {
        public PmuUpdater()
        {
            Name = "Lantedor SharpV - PMU";
            m_firmwareIdSignature = @"SharpV PMU v(\d+\.\d+) \(r(\d+)\) (UNSTABLE )?built on [\w :]+";
            m_mcuTarget = McuTarget.Pmu;
        }
    }
}
