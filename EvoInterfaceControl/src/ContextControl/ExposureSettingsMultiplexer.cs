using System;
using EvoInterfaceControl.Context;
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.ContextControl
{
    /// <summary>
    /// Abstraction of exposure scheduling with the context.
    /// Actually deals with not messing up channels that are not supposed ot know about each others existences.
    ///
    /// <para>
    /// In honesty, using a monad which treats commands as a whole would be better. But it seems like some of it is outside of the grab loop, and we could have the auto exposure executing independently.
    /// ___
    /// Like... The state of the exposure is supposed to always react to a same set of events, but some of the events can change while the grab loop is running. 
    /// the system consists of :
    /// requests for images from who knows where (exposure controls at all levels) :
    /// * default outside calibration config
    /// * clean frame request
    /// * full open request at the end of request
    /// * execute calibration phase
    /// | We only have to know if we are waiting for a specific tag.
    /// * Clean frames need to receive them in 0 or 2 frame cycles to be useful.
    /// * Let some different frames to let the new exposure request be processed.
    /// * we only need to discriminate clean frames with special purpose + classic exposure.
    /// * new exposure request(s) cannot skip.
    /// </para>
    /// </summary>
    internal class ExposureSettingsMultiplexer
    {
        private enum ModeEnum
        {
            ManualExposure,
            AutoExposure
        }

        private enum StateEnum
        {
            Normal,
            InLongCalibrationSequence, // Waiting for a CalibrationImageRequestType.StopClosedIrisRequest
            WaitingForCalibrationImage, // Waiting for 3 frames maximum without tag check
            SafePeriodAfterCalibrationImage
        }

        public delegate void NewExposureRequestedDelegate(ExposureSettings exposureSettings);

        private readonly object m_lock = new object();
        private ExposureSettings m_backupExposureRequestedByAutoExposure;
        private ExposureSettings m_backupExposureRequestedByManualExposure;
        private int m_imageCountInCalibrationImageRequest;

        private ModeEnum m_mode; // If less fields are hidden and stay linked together, now I would use polymorphism. 
        private ExposureSettingsMultiplexer.StateEnum m_state;

        private bool ShouldListenToExposureRequests
        {
            get { return m_state == StateEnum.Normal || m_state == StateEnum.SafePeriodAfterCalibrationImage; }
        }

        public bool ShouldSkipUnknownExposureTags
        {
            get { return m_state != StateEnum.Normal; }
        }

        public event Action<IrisCommand> IrisChangeRequested;
        public event NewExposureRequestedDelegate NewExposureRequested; // Callback used to tell the fpga to change exposure settings. Beware, does not change the image information! (missing gain and exposure time infos)

        public void OnGrabberNewImageReceived(int exposureAndGainTag)
        {
            if (m_state == StateEnum.Normal)
            {
                return;
            }

            lock (m_lock)
            {
                if (m_state == StateEnum.Normal)
                {
                    return;
                }

                if (m_state == StateEnum.InLongCalibrationSequence || m_state == StateEnum.WaitingForCalibrationImage)
                {
                    m_imageCountInCalibrationImageRequest++;
                    int maxCount = m_state == StateEnum.InLongCalibrationSequence ? 500 : 3;
                    if (m_imageCountInCalibrationImageRequest >= maxCount)
                    {
                        if (m_state == StateEnum.InLongCalibrationSequence) // It failed to get out of calibration sequence for whatever reason, force it out.
                        {
                            Log.LogError("Getting out of long calibration sequence because too many frames elapsed without getting order to get out of calibration", null);
                        }
                        ResumeExposure();
                        m_state = StateEnum.SafePeriodAfterCalibrationImage;
                        m_imageCountInCalibrationImageRequest = 0;
                        return;
                    }
                }
                else if (m_state == StateEnum.SafePeriodAfterCalibrationImage)
                {
                    m_imageCountInCalibrationImageRequest++;
                    if (m_imageCountInCalibrationImageRequest >= 10) // At that point it would be late for pipeline updates, expect about this much time to be clean.
                    {
                        m_state = StateEnum.Normal;
                        return;
                    }
                }
                else
                {
                    throw new Exception("What else?");
                }
            }
        }

        public void OnRequestByAutoExposure(ExposureSettings exposureSettings)
        {
            lock (m_lock)
            {
                if (exposureSettings.Tag == -3)
                {
                    throw new Exception("Tag clash.");
                }
                m_backupExposureRequestedByAutoExposure = exposureSettings;
                if (ShouldListenToExposureRequests && m_mode == ModeEnum.AutoExposure)
                {
                    ApplyExposure(exposureSettings);
                }
            }
        }

        public void OnRequestCalibrationImage(CalibrationImageRequestType requestType, TimeSpan calibrationExposureTime, Gain calibrationGain)
        {
            lock (m_lock)
            {
                var exposureSettings = new ExposureSettings(calibrationExposureTime, calibrationGain, -3) {
                    // Flash calibration frames are actually useless, and will be duplicates of the original there anyways.
                    // it costs but avoids having to change HDR loop calibration to apply different FlashFractions, and can be considered 2 frames
                    // of noise on the next calibration sequence. initial testing shows 1-2 frames without effect for the first image in calibration.
                    FlashFraction = -1.0 // dirty way to express "don't change flash".
                };
                switch (requestType) {
                    case CalibrationImageRequestType.CloseIrisAndStayAtRequestedExposure:
                        exposureSettings.IrisCommand = new IrisCommand(IrisCommandType.FullClose, 0.0);
                        ApplyExposure(exposureSettings);
                        m_imageCountInCalibrationImageRequest = 0;
                        m_state = StateEnum.InLongCalibrationSequence; // wait indefinitely for a stop request
                        break;
                    case CalibrationImageRequestType.StopClosedIrisRequest:
                        exposureSettings.IrisCommand = new IrisCommand(IrisCommandType.FullOpen, 0.0);
                        ApplyExposure(exposureSettings);
                        ResumeExposure();
                        m_imageCountInCalibrationImageRequest = 0;
                        m_state = StateEnum.SafePeriodAfterCalibrationImage;
                        break;
                    case CalibrationImageRequestType.GoToRequestedExposureForSingleFrame:
                        ApplyExposure(exposureSettings);
                        m_imageCountInCalibrationImageRequest = 0;
                        m_state = StateEnum.WaitingForCalibrationImage;
                        break;
                    default:
                        throw new Exception("What else?");
                }
            }
        }

        public void IrisExecuteCommand(IrisCommand irisCommand)
        {
            lock (m_lock)
            {
                if (!ShouldListenToExposureRequests)
                {
                    return;
                }
                ApplyIrisCommand(irisCommand);
            }
        }

        public void ReApply()
        {
            lock (m_lock)
            {
                if (!ShouldListenToExposureRequests)
                {
                    return;
                }
                ResumeExposure();
            }
        }

        public void SetManualExposureGainAndFlash(TimeSpan exposureTime, Gain gain, double flashFraction, int tag)
        {
            lock (m_lock)
            {
                if (tag == -3)
                {
                    throw new Exception("Tag clash.");
                }
                m_mode = ModeEnum.ManualExposure;
                m_backupExposureRequestedByManualExposure = new ExposureSettings(exposureTime, gain, tag) { FlashFraction = flashFraction };
                if (ShouldListenToExposureRequests)
                {
                    ApplyExposure(m_backupExposureRequestedByManualExposure);
                }
            }
        }

        public void StartAutoExposure(ContextAutoExposureParameters.ContextAutoExposureTypeEnum contextAutoExposureType, ContextAutoExposureParameters parameters)
        {
            lock (m_lock)
            {
                m_mode = ModeEnum.AutoExposure;
            }
        }

        private void ApplyExposure(ExposureSettings exposureSettings)
        {
            TimeSpan exposureTime = exposureSettings.ExposureAndGain.ExposureTime;

            // exposureTime <= zero is for HDR mode which relies on External Pulse Source. 0.1 ms already pushes the exposure to a whole empty row.
            // the splitter wants the value 0 to switch to the internal exposure.
            if (exposureTime.Ticks > 0)
            {
                NewExposureRequested?.Invoke(exposureSettings);
            }
            ApplyIrisCommand(exposureSettings.IrisCommand);
        }

        private void ApplyIrisCommand(IrisCommand irisCommand)
        {
            if (irisCommand != null)
            {
                try
                {
                    IrisChangeRequested?.Invoke(irisCommand);
                }
                catch (Exception ex)
                {
                    Log.LogError("Error when trying to change iris.", ex);
                }
            }
        }

        private ExposureSettings GetCurrentExposureSettings()
        {
            switch(m_mode)
            {
                case (ModeEnum.ManualExposure):
                    return m_backupExposureRequestedByManualExposure;
                case (ModeEnum.AutoExposure):
                    return m_backupExposureRequestedByAutoExposure;
                default:
                    throw new Exception("What else?");
            }
        }

        private void ResumeExposure()
        {
            ApplyExposure(GetCurrentExposureSettings());
        }
    }
}
