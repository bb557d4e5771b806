/*
 * Configures the base updater for the CMU microcontroller and offers two static helpers that
 * UpdateComponents calls around the CMU update. One reports whether the Context illuminator is on.
 * The other switches both the Context and Lpr illuminators on.
 */
using Lantedor.Sharp.Firmware.Helpers;
using CmuInterfaceControl;

namespace Lantedor.Sharp.Firmware.Updaters
{
    internal class CmuUpdater : StBaseUpdater
    {        
        public CmuUpdater()
        {
            Name = "Lantedor SharpV - CMU";
            // Groups 1 and 2 capture the version and revision numbers.
            m_firmwareIdSignature = @"SharpV CMU v(\d+\.\d+) \(r(\d+)\) (UNSTABLE )?built on [\w :]+";
            m_mcuTarget = CmuInterfaceControl.McuTarget.Cmu;
        }

        #region API
        #region Static Methods

        internal static bool GetIllumStatus()
        {
            IlluminatorController cmu = new IlluminatorController();
            IlluminatorState state = cmu.GetState(IlluminatorType.Context);
            return state == IlluminatorState.On;
        }

        internal static void EnableIllum()
        {
            IlluminatorController cmu = new IlluminatorController();
            cmu.SetState(IlluminatorType.Context, IlluminatorState.On);
            cmu.SetState(IlluminatorType.Lpr, IlluminatorState.On);
        }

        #endregion
        #endregion
    }
}
