/*
 * Gathers the CMOS and PCB version details into one EvoInterfaceInfoClass instance. The fields are
 * updated from version-found events and from TimebaseController's static state. Publish only marks
 * the information as valid, and StopInfoProvider clears that mark until the next event or update.
 * GetEvoInterfaceInfo returns the held info, the illuminator frame rate and that validity flag.
 * UpdateEvoInterfaceInfo separately pushes given info and a frame rate to a newly connected HAL
 * client. Because the constructor ends by calling UpdateInfoProvider, the info is already valid
 * once construction finishes.
 */
using EvoInterfaceControl.LprControl;
using Lantedor.Sharp.Hal.Factory;
using Lantedor.Sharp.Hal.Io;
using System;

namespace EvoInterfaceControl
{
    //~ Makes blocking calls.
    internal class InfoProviderManager
    {
        private bool m_infoValid;
        private readonly EvoInterfaceInfoClass m_instClass = new EvoInterfaceInfoClass
        {
            Name = "EvoInterfaceInfo",
            WmiInfoVersion = Version.Parse("1.0.0").ToString()
        };

        /// <summary>
        /// Stays 30 unless the LPR provider is exactly an LprCameraChannel, in which case the
        /// constructor replaces it with that channel's frame rate.
        /// </summary>
        private readonly double m_illuminatorFrameRate = 30;

        public InfoProviderManager(ICmosVersionProvider lprCmosVersionProvider, ICmosVersionProvider contextCmosVersionProvider, IPcbVersionProvider pcbVersionProvider)
        {
            if (lprCmosVersionProvider != null)
            {
                // This is an exact type comparison, so a derived type only logs a warning,
                // although its version event is still subscribed below.
                if (lprCmosVersionProvider.GetType() == typeof(LprCameraChannel))
                {
                    m_illuminatorFrameRate = ((LprCameraChannel)lprCmosVersionProvider).FrameRate;
                }
                else
                {
                    Log.LogWarning(string.Format("Wrong type on lprCmosVersionProvider: {0}", lprCmosVersionProvider.GetType()));
                }
                lprCmosVersionProvider.CmosVersionFound += delegate (string version)
                {
                    // A null or empty version marks the LPR information invalid but is still
                    // stored as the version.
                    m_instClass.LprCmosInfoIsValid = !string.IsNullOrEmpty(version);
                    m_instClass.LprCmosVersion = version;
                    Publish();
                };
            }
            else
            {
                m_instClass.LprCmosInfoIsValid = false;
            }
            if (contextCmosVersionProvider != null)
            {
                contextCmosVersionProvider.CmosVersionFound += delegate (string version)
                {
                    m_instClass.CtxCmosInfoIsValid = !string.IsNullOrEmpty(version);
                    m_instClass.CtxCmosVersion = version;
                    Publish();
                };
            }
            else
            {
                m_instClass.CtxCmosInfoIsValid = false;
            }
            if (pcbVersionProvider != null)
            {
                // A PCB version event re-reads all PCB and power fields from TimebaseController.
                pcbVersionProvider.PcbVersionFound += delegate
                {
                    UpdateInfoProvider();
                };
            }
            UpdateInfoProvider();
        }

        public void UpdateInfoProvider()
        {
            m_instClass.PcbInfoIsValid = TimebaseController.InfoIsValid;
            m_instClass.LprPcbVersion = TimebaseController.LprPcbVersion.ToString();
            m_instClass.CtxPcbVersion = TimebaseController.CtxPcbVersion.ToString();
            m_instClass.WrongCtxConnected = TimebaseController.WrongCtxConnected;
            m_instClass.WrongLprConnected = TimebaseController.WrongLprConnected;
            m_instClass.CamsPowerOn = TimebaseController.PowerOn;
            Publish();
        }

        /// <summary>
        /// The return value is true once any publish has happened since construction or since the
        /// last StopInfoProvider call.
        /// </summary>
        public bool GetEvoInterfaceInfo(out EvoInterfaceInfoClass evoInterfaceInfo, out double frameRate)
        {
            evoInterfaceInfo = m_instClass;
            frameRate = m_illuminatorFrameRate;
            return m_infoValid;
        }

        public string GetEvoInterfaceInfoString()
        {
            return EvoInterfaceInfo.SerializeInfo(m_instClass);
        }

        public void StopInfoProvider()
        {
            m_infoValid = false;
        }

        /// <summary>
        /// Each call opens and disposes its own HAL client. Any failure, including a failure to
        /// connect, is logged as a warning and not rethrown.
        /// </summary>
        public void UpdateEvoInterfaceInfo(EvoInterfaceInfoClass evoInterfaceInfo, double frameRate)
        {
            try
            {
                using (Lantedor.Sharp.Hal.IHalClient halClient = HalClientFactory.CreateAndConnect())
                {
                    halClient.SetEvoInterfaceInfo(evoInterfaceInfo);
                    halClient.SetFrameRate(frameRate);
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning(string.Format("Updating the Evointerface Information Failed: {0}", evoInterfaceInfo), ex);
            }
        }

        private void Publish()
        {
            m_infoValid = true;
        }
    }
}
