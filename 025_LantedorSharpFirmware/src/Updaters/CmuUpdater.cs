using Lantedor.Sharp.Firmware.Helpers;
using CmuInterfaceControl;

namespace Lantedor.Sharp.Firmware.Updaters
{
    internal class CmuUpdater : StBaseUpdater
    {        
        public CmuUpdater()
        {
            Name = "Lantedor SharpV - CMU";
            m_firmwareIdSignature = @"SharpV CMU v(\d+\.\d+) \(r(\d+)\) (UNSTABLE )?built on [\w :]+";
            m_mcuTarget = CmuInterfaceControl.McuTarget.Application;
        }

        #region API
        #region Static Methods

        internal static bool GetIllumStatus()
        {
            IlluminatorController cmu = new IlluminatorController();
            IlluminatorState state = cmu.GetState(IlluminatorType.Visual);
            return state == IlluminatorState.On;
        }

        internal static void EnableIllum()
        {
            IlluminatorController cmu = new IlluminatorController();
            cmu.SetState(IlluminatorType.Visual, IlluminatorState.On);
            cmu.SetState(IlluminatorType.Ir, IlluminatorState.On);
        }

        #endregion
        #endregion
    }
}
