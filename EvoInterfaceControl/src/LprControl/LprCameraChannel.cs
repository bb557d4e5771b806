/*
 * Drives one LPR camera channel by composing a sensor controller, a VDMA controller, an optional
 * splitter, a lens wrapper, the timebase flash controller and the sequencer. The owner must call
 * PowerOn, then Init, then CheckIfRunning, and must set Ready before it sends exposure or iris
 * commands; those commands throw while Ready is false. Each exposure request becomes the sensor's
 * sequencer commands followed by flash commands, queued either as run-once or as repeated
 * commands. Raw frames arrive through GiveNextImage, which decodes pixels and tag data, rates iris
 * stability, and raises both image events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CmuInterfaceControl;
using Quanevik;
using EvoInterfaceControl.Utilities;
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.LprControl
{
    internal class LprCameraChannel: ILprCameraChannel, ICmosVersionProvider
    {
        private readonly ILprSensorController m_controller;
        private readonly IFpgaMemoryAccess m_fpgaMemoryAccess;
        private readonly GpioAccess m_gpioAccess;
        private readonly LprVdmaController m_vdmaController;
        /// <summary>
        /// Not readonly because it is created in Init and not in the constructor, so it stays null
        /// until Init has run.
        /// </summary>
        private MonoProcessorController m_monoProcessorController;
        private readonly LensControllerWrapper m_lens;
        private readonly IExposureTimeVsPcbVersionLogger m_exposureTimeVsPcbVersionLogger;
        /// <summary>
        /// Null when the sensor has no header or footer rows. In that case VDMA init receives null.
        /// </summary>
        private readonly SplitterFpgaController m_splitterController;
        private readonly TimebaseController m_timebaseController;
        private readonly ISequencerAccess m_sequencerAccess;

        private bool m_powerOn;
        /// <summary>
        /// Tracks whether repeated sequencer commands were enabled. StopRepeatedCommands uses it so
        /// that it writes to the sequencer only when something is running.
        /// </summary>
        private bool m_repeatedCommandsAreRunning;

        public event Action<string> CmosVersionFound;
        public event NewImageReceivedDelegate NewImageReceived;
        public event NewLprImageReceivedDelegate NewLprImageReceived;
        public double FrameRate { get; internal set; }
        public int Width => m_controller.Width;
        public int Height => m_controller.Height;
        public int PixelBitDepth => 8;
        public Gain MinGain => m_controller.MinGain;
        public double MinGainDecibels => MinGain.Decibels;
        public Gain MaxGain => m_controller.MaxGain;
        public double MaxGainDecibels => MaxGain.Decibels;
        public TimeSpan MinExposureTime => m_controller.MinExposureTime;
        /// <summary>
        /// Takes the smallest of three limits: the sensor maximum, 95% of the idle time left in a
        /// 1/30 s frame after readout, and 90% of a fixed 10 ms window. For example, with a 20 ms
        /// readout the frame limit is (33.333 − 20) × 0.95 ≈ 12.67 ms, so the 9 ms window limit
        /// wins unless the sensor maximum is lower.
        /// </summary>
        public TimeSpan MaxExposureTime
        {
            get
            {
                TimeSpan sensorMaxExposureTime = m_controller.MaxExposureTime;

                TimeSpan readoutTime = m_controller.ReadoutTime;

                TimeSpan thirtyThreeMilliseconds = TimeSpanUtilities.FromSecondsAccurate(1.0 / 30.0);

                TimeSpan spareTimeBetweenFrame = thirtyThreeMilliseconds - readoutTime;

                TimeSpan maximumExposureTimePossible = TimeSpanUtilities.MultiplyBy(spareTimeBetweenFrame, 0.95);

                TimeSpan timeSpanForExposure = TimeSpanUtilities.FromMillisecondsAccurate(18) - TimeSpanUtilities.FromMillisecondsAccurate(8);

                TimeSpan maxExposureTimeFromGuideLine = TimeSpanUtilities.MultiplyBy(timeSpanForExposure, 0.9);

                TimeSpan exposureMax = TimeSpanUtilities.Min(sensorMaxExposureTime,
                    TimeSpanUtilities.Min(maximumExposureTimePossible, maxExposureTimeFromGuideLine));

                return exposureMax;
            }
        }
        public bool Ready { get; internal set; }
        public ISensorRegisterAccess SensorRegisterAccess => m_controller.SensorRegisterAccess;
        /// <summary>
        /// Image rows count one byte per pixel, while header and footer rows count two bytes per
        /// pixel. For example, 1000×800 with 2 header and 2 footer rows gives 800000 + 4×1000×2 =
        /// 808000 bytes.
        /// </summary>
        public int TotalGrabbedDataLengthBytes => m_controller.Width * m_controller.Height + (m_controller.FooterHeight + m_controller.HeaderHeight) * m_controller.Width * 2;
        public bool RequiresSynchronization => m_controller.RequiresSynchronization;

        /// <summary>
        /// Holds iris stability across frames. IrisExecuteCommand marks it unstable, and
        /// GiveNextImage reports each arriving frame to it.
        /// </summary>
        private readonly ParametersStabilityLatencyCounter m_irisStabilityLatencyCounter = new ParametersStabilityLatencyCounter();

        internal LprCameraChannel(
            LprCameraChannelStartParameters startParameters,
            IFpgaMemoryAccess fpgaMemoryAccess,
            GpioAccess gpioAccess,
            ILensController lensController,
            TimebaseController timebaseController,
            ISequencerAccess sequencerAccess,
            ILog log)
        {
            m_fpgaMemoryAccess = fpgaMemoryAccess;
            m_gpioAccess = gpioAccess;
            m_timebaseController = timebaseController;
            m_sequencerAccess = sequencerAccess;
            // The start parameters have already clamped this to 12–50 fps, falling back to 30.
            // Init passes it to the sensor.
            FrameRate = startParameters.FrameRate;

            // The channel builds its own sensor controller. The VDMA image size is derived from
            // that controller's header, footer, width and height.
            m_controller = new LprSensorControllerAptina(fpgaMemoryAccess, gpioAccess);
            m_vdmaController = new LprVdmaController(fpgaMemoryAccess, GetControllerImageSize(m_controller));

            if (m_controller.HeaderHeight > 0 || m_controller.FooterHeight > 0)
                m_splitterController = new SplitterFpgaController(new FpgaMemoryZoneAccess(fpgaMemoryAccess, FpgaMemoryAccess.MONO_SPLITTER_BASE));

            m_lens = new LensControllerWrapper(
                lensController,
                    startParameters.IrisMinFraction,
                    startParameters.RelativeApertureTable);
            m_exposureTimeVsPcbVersionLogger = new ExposureTimeVsPcbVersionLogger(log);

            // Forwards the controller's CMOS version event without exposing the controller. The
            // event is read at raise time, so subscribers added later are still reached.
            m_controller.CmosVersionFound += s => CmosVersionFound?.Invoke(s);
        }

        public void IrisExecuteCommand(IrisCommand irisCommand)
        {
            AssertChannelIsReady();
            // Marked unstable before the lens moves, so frames that arrive during the move are not
            // reported as stable.
            m_irisStabilityLatencyCounter.SetToUnstable();
            m_lens.Execute(irisCommand);
        }

        public void SetManualExposureAndGain(TimeSpan exposureTime, double gainDecibels, int tag)
        {
            // A flash fraction of 1.0 means the full flash for this overload.
            double flashFraction = 1.0;
            SetManualExposureGainAndFlash(exposureTime, gainDecibels, flashFraction, tag);
        }

        public void SetManualExposureGainAndFlash(TimeSpan exposureTime, double gainDecibels, double flashFraction, int tag)
        {
            SetManualExposureGainAndFlash(exposureTime, Gain.FromDecibels(gainDecibels), flashFraction, tag);
        }

        public void SetManualExposureGainAndFlash(TimeSpan exposureTime, Gain gain, double flashFraction, int tag)
        {
            AssertChannelIsReady();

            // This is the only path that builds flash commands with the maximum flash duration
            // enforced, and it skips the PCB version check. The commands are built before any
            // repeated commands are stopped, so a failure while building leaves those commands
            // running.
            var commands = GetSequencerCommands(new ExposureTimeGainFlashTag(exposureTime, gain, flashFraction, tag), true, 0);

            // Repeated commands are stopped first so they do not keep reapplying an older exposure
            // on top of this run-once setting.
            StopRepeatedCommands();
            m_sequencerAccess.SetSequencerRunOnceCommands(commands.ToList(), append: false);
        }

        public void SetRepeatedManualExposureGainAndFlashUsingSequencer(int frameIndex, int frameCount, TimeSpan exposureTime, Gain gain, double flashFraction, int tag)
        {
            AssertChannelIsReady();

            m_exposureTimeVsPcbVersionLogger.CheckValidityOfExposurePulse(exposureTime, flashFraction);

            var commands = GetSequencerCommands(new ExposureTimeGainFlashTag(exposureTime, gain, flashFraction, tag), false, 0);

            // Replaces any repeated list that is already set, because append is false. Existing
            // repeated commands are not stopped first.
            m_sequencerAccess.SetSequencerRepeatedCommands(frameIndex, commands.ToList(), append: false);
            // frameCount enables the repetition. StopRepeatedCommands passes 0 to disable it.
            m_sequencerAccess.EnableSequencerRepeatedCommands(frameCount);
            m_repeatedCommandsAreRunning = true;
        }

        public void SetSequenceOfExposures(IReadOnlyList<ExposureTimeGainFlashTag> exposures, bool stopRepeatedCommands)
        {
            AssertChannelIsReady();

            // An empty list passes this check and clears the run-once queue, because the empty
            // command list is set with append: false.
            if (exposures.Count > 1)
            {
                // exposures list is currently useless since there is a single exposure available.
                throw new ArgumentException("Can only set a single exposure because of driver limitation.");
            }

            List<SequencerCommand> commands = new List<SequencerCommand>();

            int extraDelay = 0;
            foreach (var exposure in exposures)
            {
                m_exposureTimeVsPcbVersionLogger.CheckValidityOfExposurePulse(exposure.ExposureTime, exposure.FlashFraction);
                commands.AddRange(GetSequencerCommands(exposure, false, extraDelay));
                // The single allowed exposure always gets a delay of 0. Its flash commands are
                // offset by 2 more through GetSequencerCommands.
                extraDelay++; // extra delay between crappy pulses.
            }

            // When false, repeated commands keep running alongside this run-once sequence.
            if (stopRepeatedCommands)
                StopRepeatedCommands();

            m_sequencerAccess.SetSequencerRunOnceCommands(commands, append: false);
        }

        public double ReadTemperatureCelcius()
        {
            return m_controller.ReadTemperatureCelcius();
        }

        private void AssertChannelIsReady()
        {
            if (!Ready)
                throw new Exception("Channel is not ready yet.");
        }

        private static VdmaController.ImageSize GetControllerImageSize(ILprSensorController controller)
        {
            return new VdmaController.ImageSize
            {
                Header = (uint)controller.HeaderHeight,
                Footer = (uint)controller.FooterHeight,
                Hsize = (uint)controller.Width,
                Vsize = (uint)controller.Height
            };
        }

        private IEnumerable<SequencerCommand> GetSequencerCommands(ExposureTimeGainFlashTag exposure, bool enforceMaxFlashDuration, int extraDelay)
        {
            var sensorCommands = m_controller.GetSequencerCommandsForSetExposure(exposure.ExposureTime, exposure.Gain, exposure.Tag, extraDelay);
            // The flash commands are scheduled two delay steps after the sensor's commands. For
            // example, extraDelay 0 passes 2 to the timebase controller.
            var illuminationCommands = m_timebaseController.GetSequencerCommandsToControlLprFlash(exposure.ExposureTime, exposure.FlashFraction, enforceMaxFlashDuration,  extraDelay + 2);

            // Sensor commands come first and flash commands follow in the returned sequence. The
            // sequence is lazy until the caller calls ToList or AddRange.
            return sensorCommands.Concat(illuminationCommands);
        }

        internal void PowerOn()
        {
            // A second PowerOn throws, while PowerOff on a channel that is already off just
            // returns.
            if (m_powerOn)
                throw new Exception("Already powered on.");

            m_controller.PowerControl(1);
            m_powerOn = true;
        }

        internal void PrepareToSync(TimeSpan exposureTime)
        {
            m_controller.PrepareToSync(exposureTime);
        }

        internal void FinishSync()
        {
            m_controller.FinishSync();
        }

        internal void PowerOff()
        {
            if (!m_powerOn)
                return;

            m_controller.PowerControl(0);
            m_powerOn = false;
        }

        private void StopRepeatedCommands()
        {
            if (!m_repeatedCommandsAreRunning)
                return;

            m_sequencerAccess.EnableSequencerRepeatedCommands(0);
            m_repeatedCommandsAreRunning = false;
        }

        internal void Init()
        {
            Log.LogInformation("Starting LprCameraChannel initialization.");
            // Init depends on sensor power, which PowerOn provides.
            if (!m_powerOn)
                throw new Exception("LprCameraChannel: Init before PowerOn");

            m_gpioAccess.Modify(GpioAccess.GPIO0, 0x0, 0x40); // GPIO 22 : LCDD_C6  output, signals that we're resetting.

            // Streaming is turned off after LVDS tuning and stays off until the VDMA and mono
            // processor are set up. It is turned back on at the end of Init.
            m_controller.Initialize(FrameRate);
            m_controller.LvdsTuning();
            m_controller.StreamingControl(false);

            // 33 ms is one frame period at 30 fps.
            SleepUtilities.Sleep(33); // wait 1 frame to be sure that image is complete.

            // Receives the splitter, which is null when the sensor has no header or footer rows.
            m_vdmaController.InitStart(m_splitterController);

            m_gpioAccess.Modify(GpioAccess.GPIO0, 0x800040, 0);

            MonoProcessorController.MonoPipelineParameters pars = new MonoProcessorController.MonoPipelineParameters
            {
                temporalVar = 64,
                spatialVar = 3000,
            };
            m_monoProcessorController = new MonoProcessorController(m_fpgaMemoryAccess, m_gpioAccess, pars);

            m_controller.StreamingControl(true);
        }

        internal void CheckIfRunning()
        {
            // Kept outside the loop so that the exception message reports the status from the last
            // reading.
            uint status = 0;

            bool isRunning = false;

            // Try to see if we don't have big delays.
            // if actually have a very big delay, this means that windows is not initialized, 
            // because (seen in dump) we are synchronized with the driver.
            // And under no circumstances start/stop should take that long.
            for (int i = 0; i < 10; i++)
            {
                var stopwatch = Stopwatch.StartNew();
                m_vdmaController.IsRunning(out status);
                SleepUtilities.Sleep(100);
                isRunning = m_vdmaController.IsRunning(out status);
                stopwatch.Stop();

                if (stopwatch.ElapsedMilliseconds > 400)
                    Log.LogInformation("[Lpr-CheckIfRunning] Delay too long: " + stopwatch.ElapsedMilliseconds + " ms");
                else
                {
                    Log.LogDebug("[Lpr-CheckIfRunning] Delay: " + stopwatch.ElapsedMilliseconds + " ms");
                    break;
                }
            }

            // For example, a status of 1 produces "Status: 0x1" in the message.
            if (!isRunning)
                throw new Exception($"LprCameraChannel: Vdma not running after init! Status: 0x{status:X}");
        }

        internal void GiveNextImage(byte[] bytes, DateTime timeStamp, TimeSpan timeSpan, long frameIndex, int lag, int lprTag)
        {
            byte[] pixels;
            TimeSpan exposureTime;
            Gain gain;
            int exposureAndGainTag;
            bool[] inputPinStates;
            // Splits the raw buffer into image pixels and the exposure, gain, tag and input pin
            // states that the sensor controller decodes from it.
            m_controller.RetrievePixelsAndTag(bytes, lprTag, out pixels, out exposureTime, out gain, out exposureAndGainTag, out inputPinStates);

            // lag + 1 is the frame latency handed to the stability counter, together with whether
            // the lens is still moving.
            bool isStable = m_irisStabilityLatencyCounter.ImageIsReceived(m_lens.IsChanging, lag + 1);
            // The lens's current relative aperture is recorded as the iris position. The stability
            // result fills the metadata's iris flag.
            var metaData = new LprImageMetaData(timeStamp, timeSpan, frameIndex, exposureTime, gain, exposureAndGainTag, m_lens.RelativeAperture, isStable, inputPinStates);
            
            // The LPR-specific event fires before the generic one, and both receive the same pixel
            // array and metadata.
            NewLprImageReceived?.Invoke(pixels, metaData);
            NewImageReceived?.Invoke(pixels, metaData);
        }

        internal void ProtectAgainstDmaControl()
        {
            m_vdmaController.ProtectAgainstDmaControl();
        }

        internal uint[] GetVdmaStatus()
        {
            return m_vdmaController.GetStatus();
        }
    }
}
