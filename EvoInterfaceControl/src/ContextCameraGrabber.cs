/*
 * Drives a context camera sensor and its FPGA image pipeline. The constructor builds the sensor
 * controller first, then the fixed-pattern-noise remover, color processor, VDMA and bypass
 * controllers, which all share one FPGA memory access and are sized from the sensor geometry.
 * Callers must call PowerOn before Init, because Init throws otherwise.
 * ConfigureExposureAndPipeline programs each exposure and stores its tag in m_exposureTagManager.
 * GiveNextImage later splits each grabbed buffer into pixels and header/footer metadata and uses
 * the stored tags to recover exposure, gain and histogram. It then raises NewImageReceived with
 * the reused m_pixels buffer.
 */
using Quanevik;
using Lantedor.CameraExposureUtilities;
using Lantedor.Sharp.Hal.Io;
using System;
using System.Diagnostics;
using System.Drawing;
using EvoInterfaceControl.AptinaControl;
using EvoInterfaceControl.ContextControl;
using EvoInterfaceControl.Utilities;

namespace EvoInterfaceControl
{
    internal class ContextCameraGrabber : IContextCameraGrabber, ICmosVersionProvider
    {
        private readonly ContextPipelineBypassFpgaController m_bypassFpgaController;
        private readonly ColorProcessorController m_colorProcessorController;
        private readonly AptinaController m_controller;
        private readonly FixedPatternNoiseRemoverFpgaController m_fixedPatternNoiseRemoverFpgaController;
        private readonly GpioAccess m_gpioAccess;
        private readonly ExposureTagManager m_exposureTagManager = new ExposureTagManager();
        /// <summary>
        /// Allocated once and overwritten by every GiveNextImage, and this same array is handed to
        /// NewImageReceived, so its contents change on the next frame.
        /// </summary>
        private readonly byte[] m_pixels;
        private readonly byte[] m_rawMetaData;
        private readonly TimebaseController m_timebaseController;
        private readonly ContextVdmaController m_vdmaController;
        public bool ForceDmaLog = false;
        private FixedPatternNoiseGainAdapter m_fixedPatternNoiseGainAdapter;
        /// <summary>
        /// Holds the last non-negative flash fraction given to ConfigureExposureAndPipeline and is
        /// stamped on every image's metadata.
        /// </summary>
        private double m_flashFraction;
        private bool m_powerOn;

        public ushort ChipVersion => m_controller.ChipVersion;

        public int FooterHeight => m_controller.FooterHeight;

        /// <summary>
        /// Uses 1.5 bytes per pixel, multiplying before dividing; for example, 1280 x 960 gives
        /// 1280*960*3/2 = 1,843,200 bytes.
        /// </summary>
        private int GrabbedPixelsLengthBytes => Width * Height * 3 / 2;

        public int HeaderHeight => m_controller.HeaderHeight;

        public int Height => m_controller.Height;

        /// <summary>
        /// Uses two bytes per column for each header and footer row; for example, width 1280 with 2
        /// header and 2 footer rows gives 2*1280*4 = 10,240 bytes.
        /// </summary>
        private int RawMetadataLengthBytes => 2 * Width * (HeaderHeight + FooterHeight);

        public ISensorRegisterAccess SensorRegisterAccess => m_controller.SensorRegisterAccess;

        public TestPattern TestPattern
        {
            get
            {
                return m_controller.TestPattern;
            }
            set
            {
                m_controller.TestPattern = value;
            }
        }

        /// <summary>
        /// Is the exact buffer length SeparateImagePixelsFromMetaData accepts, with the pixels
        /// first and the metadata after them.
        /// </summary>
        public int TotalGrabbedDataLengthBytes => GrabbedPixelsLengthBytes + RawMetadataLengthBytes;

        public int Width => m_controller.Width;

        public TimeSpan MinExposureTime => m_controller.MinExposureTime;

        public TimeSpan MaxExposureTime => m_controller.MaxExposureTime;

        public TimeSpan ReadoutTime => m_controller.ReadoutTime;

        public Gain MinGain => m_controller.MinGain;

        public Gain MaxGain => m_controller.MaxGain;

        public event Action<string> CmosVersionFound;

        public event NewContextImageReceivedDelegate NewImageReceived;

        public ContextCameraGrabber(IFpgaMemoryAccess fpgaMemoryAccess, GpioAccess gpioAccess, TimebaseController timebaseController, ColorAdaptationMatrices colorAdaptationMatrices)
        {
            m_gpioAccess = gpioAccess;
            m_timebaseController = timebaseController;
            m_controller = new AptinaController(fpgaMemoryAccess, gpioAccess, i2CControllerBaseAddress: FpgaMemoryAccess.CTX_I2C_BASE, aptinaReceiverBaseAddress: FpgaMemoryAccess.CTX_APTINA_RX_BASE, gpioSensorResetPin: 16777216U, gpioEnablePin: 2097152U);
            // Reads Width and Height from m_controller, so it must be created after the
            // controller.
            m_fixedPatternNoiseRemoverFpgaController = new FixedPatternNoiseRemoverFpgaController(fpgaMemoryAccess, new Size(Width, Height));
            m_colorProcessorController = new ColorProcessorController(fpgaMemoryAccess, gpioAccess, m_fixedPatternNoiseRemoverFpgaController, colorAdaptationMatrices);
            m_vdmaController = new ContextVdmaController(fpgaMemoryAccess, new VdmaController.ImageSize
            {
                Header = (uint)m_controller.HeaderHeight,
                Footer = (uint)m_controller.FooterHeight,
                Hsize = (uint)m_controller.Width,
                Vsize = (uint)m_controller.Height
            });
            m_bypassFpgaController = new ContextPipelineBypassFpgaController(new FpgaMemoryZoneAccess(fpgaMemoryAccess, FpgaMemoryAccess.COLOR_SPLITTER_BYPASS_BASE));
            // Both buffers are sized once here from the geometry the controller reports at
            // construction.
            m_pixels = new byte[GrabbedPixelsLengthBytes];
            m_rawMetaData = new byte[RawMetadataLengthBytes];
            // Copies the handler to a local before the null check, so a handler removed between
            // the check and the call is not invoked as null.
            m_controller.CmosVersionFound += delegate (string s)
            {
                var cmosVersionFound = CmosVersionFound;
                if (cmosVersionFound != null)
                {
                    cmosVersionFound(s);
                }
            };
        }

        public void ConfigureExposureAndPipeline(ExposureSettings exposureSettings, bool fpgaPipelineBypassed, ContextFixedPatternNoiseRemovalParameters fixedPatternNoiseRemovalParameters, ColorPipelineParametersExtended colorPipelineParameters)
        {
            m_bypassFpgaController.Bypass_Color_Pipeline_synced(fpgaPipelineBypassed);
            // The sensor is programmed with the requested gain minus ExtraGain. For non-bypassed
            // frames, SeparateImagePixelsFromMetaData adds the color processor's ExtraGain back
            // onto the reported gain.
            Gain gain = exposureSettings.ExposureAndGain.Gain - colorPipelineParameters.ExtraGain;
            ExposureRegisterValues exposureRegisterValues;
            m_controller.SetExposureAndGain(exposureSettings.ExposureAndGain.ExposureTime, gain, out exposureRegisterValues);
            // Stores the register values the controller actually wrote, so
            // RecoverExposureAndGainTag can match a frame header back to this tag.
            m_exposureTagManager.RememberExposureTag(exposureRegisterValues, fpgaPipelineBypassed, exposureSettings.Tag);
            // A negative flash fraction leaves both the flash timing and m_flashFraction
            // unchanged.
            if (exposureSettings.FlashFraction >= 0.0)
            {
                m_flashFraction = exposureSettings.FlashFraction;
                // Converts the exposure to microseconds and scales it by the fraction; for
                // example, 10 ms at 0.25 gives 10*1000*0.25 = 2500.
                uint flashDuration = (uint)Math.Round(exposureSettings.ExposureAndGain.ExposureTime.TotalMilliseconds * 1000.0 * exposureSettings.FlashFraction);
                if (m_flashFraction > 0.0)
                {
                    // Any positive fraction gets at least 2; for example, 0.5 ms at 0.001 gives
                    // 0.5, which Math.Round takes to 0 and this raises to 2.
                    flashDuration = Math.Max(2U, flashDuration);
                }
                // The flash is turned off only when the duration is 0, which after the clamp means
                // a fraction of exactly 0.
                m_timebaseController.SetCtxFlash(flashDuration != 0U, flashDuration);
            }
            // In bypass mode, the noise-removal, smoothing and color settings are not written.
            if (fpgaPipelineBypassed)
            {
                return;
            }
            // Offset correction needs the gain adapter built by ConfigureFixedPatternNoiseRemoval;
            // without it, the multiplier is written as 0.
            bool enablePixelOffsetCorrection = fixedPatternNoiseRemovalParameters.EnableOffsetCorrection && m_fixedPatternNoiseGainAdapter != null;
            short addressGain = enablePixelOffsetCorrection ? m_fixedPatternNoiseGainAdapter.GetGainFactor(gain) : (short)0;
            m_fixedPatternNoiseRemoverFpgaController.SetOffsetMultiplier(addressGain);
            RawSmootherConfiguration rawSmootherConfiguration = RawSmootherConfigurator.ConfigurationFromSmoothStrength(colorPipelineParameters.RawSmoothingStrength);
            m_fixedPatternNoiseRemoverFpgaController.SetAverager((uint)rawSmootherConfiguration.FactorCenter, (uint)rawSmootherConfiguration.FactorSide, (uint)rawSmootherConfiguration.FactorCorner);
            ApplyColorPipelineParametersToFpga(colorPipelineParameters);
        }

        public void ConfigureFixedPatternNoiseRemoval(FixedPatternNoiseCalibrationData fixedPatternNoiseCalibrationData)
        {
            m_fixedPatternNoiseRemoverFpgaController.SetCompressedOffsets(fixedPatternNoiseCalibrationData.CompressedOffsets, true);
            m_fixedPatternNoiseRemoverFpgaController.SetDecompressionLut(fixedPatternNoiseCalibrationData.DecompressionLut);
            // Once this adapter exists, later ConfigureExposureAndPipeline calls can enable
            // per-pixel offset correction.
            m_fixedPatternNoiseGainAdapter = new FixedPatternNoiseGainAdapter(fixedPatternNoiseCalibrationData);
        }

        public void GiveNextImage(byte[] bytes, DateTime timeStamp, TimeSpan timeSpan, long frameIndex, double irisPosition, bool isIrisChanging)
        {
            // Gets its pixel count from Width*Height, and its flash fraction from the last
            // configuration rather than from the frame.
            ContextImageMetaData contextImageMetaData = new ContextImageMetaData(timeStamp, timeSpan, frameIndex, Width * Height, m_flashFraction, irisPosition, isIrisChanging);
            SeparateImagePixelsFromMetaData(bytes, contextImageMetaData);
            var newImageReceived = NewImageReceived;
            if (newImageReceived != null)
            {
                newImageReceived(m_pixels, contextImageMetaData);
            }
        }

        /// <summary>
        /// Order matters: streaming is stopped, VDMA is started and the color processor is
        /// initialized before streaming is switched back on.
        /// </summary>
        public void Init(double fps)
        {
            if (!m_powerOn)
            {
                throw new Exception("ContextCameraChannel: Start before PowerOn");
            }
            // The same GPIO0 mask is passed here as the last argument and after VDMA start as the
            // middle argument, so those bits are in one state during sensor and VDMA setup and in
            // the other state afterwards.
            m_gpioAccess.Modify(GpioAccess.GPIO0, 0U, 393216U);
            m_controller.Init(0, 0, fps);
            m_controller.LvdsTuning();
            m_controller.StreamingControl(false);
            SleepUtilities.Sleep(66);
            m_vdmaController.InitStart(m_bypassFpgaController);
            m_gpioAccess.Modify(GpioAccess.GPIO0, 393216U, 0U);
            m_colorProcessorController.Init();
            m_controller.StreamingControl(true);
        }

        /// <summary>
        /// Does nothing when the power is already off, so repeated calls are harmless.
        /// </summary>
        public void PowerOff()
        {
            if (m_powerOn)
            {
                m_controller.PowerControl(0U);
                m_powerOn = false;
            }
        }

        public void PowerOn()
        {
            if (m_powerOn)
            {
                throw new Exception("Already powered on.");
            }
            // The flag is set only after PowerControl returns, so if that call throws the grabber
            // still counts as off.
            m_controller.PowerControl(1U);
            m_powerOn = true;
        }

        public void PrepareToSync(TimeSpan exposureTime)
        {
            m_controller.PrepareToSync(exposureTime);
        }

        public void FinishSync()
        {
            m_controller.FinishSync();
        }

        public void ProtectAgainstDmaControl()
        {
            m_vdmaController.ProtectAgainstDmaControl();
        }

        public uint[] GetVdmaStatus()
        {
            return m_vdmaController.GetStatus();
        }

        /// <summary>
        /// Makes up to 10 attempts. Each attempt reads the VDMA state, waits 100 ms and reads it
        /// again, and only the second read counts. An attempt that takes 400 ms or less ends the
        /// loop. If every attempt is slower, the last result is used, and the method throws with
        /// the last status when VDMA is not running.
        /// </summary>
        public void CheckIfRunning()
        {
            uint port = 0U;
            bool running = false;
            for (int j = 0; j < 10; j++)
            {
                var sw = Stopwatch.StartNew();
                m_vdmaController.IsRunning(out port);
                SleepUtilities.Sleep(100);
                running = m_vdmaController.IsRunning(out port);
                sw.Stop();
                if (sw.ElapsedMilliseconds > 400L)
                {
                    Log.LogInformation("[Ctx-CheckIfRunning] Delay too long: " + sw.ElapsedMilliseconds + " ms");
                }
                else
                {
                    Log.LogDebug("[Ctx-CheckIfRunning] Delay: " + sw.ElapsedMilliseconds + " ms");
                    break;
                }
            }
            if (!running)
            {
                throw new Exception(string.Format("ContextCameraGrabber: Vdma not running after init! Status: 0x{0:X}", port));
            }
        }

        public double ReadTemperatureCelcius()
        {
            return m_controller.ReadTemperatureCelcius();
        }

        public void SetSolidColor(ushort red, ushort greenRed, ushort greenBlue, ushort blue)
        {
            m_controller.SetTestPattern(red, greenRed, greenBlue, blue);
        }

        private void ApplyColorPipelineParametersToFpga(ColorPipelineParametersExtended colorPipelineParameters)
        {
            m_colorProcessorController.ApplyColorPipelineParametersToFpga(colorPipelineParameters);
        }

        private unsafe void ExtractContextHistogram(byte[] dataBytes, AptinaImageFooter aptinaImageFooter, bool isFpgaPipelineisFpgaPipelineBypassed, IContextImageMetaData metadata)
        {
            // When the pipeline is bypassed, the histogram is computed in software. It reads every
            // second byte of the first Width bytes on every second row, stepping 2*Width bytes per
            // row.
            if (isFpgaPipelineisFpgaPipelineBypassed)
            {
                Array.Clear(metadata.HistogramGr, 0, metadata.HistogramGr.Length);
                int rowStride = Width * 2;
                fixed (byte* ptr = dataBytes)
                {
                    byte* row = ptr;
                    for (int y = 0; y < Height; y += 2)
                    {
                        for (int x = 0; x < Width; x += 2)
                        {
                            // Shifting a byte right by 2 maps it to bins 0..63, matching the 64
                            // bins the FPGA footer supplies; for example, 200 goes to bin 50.
                            int bin = row[x] >> 2;
                            metadata.HistogramGr[bin]++;
                        }
                        row += rowStride;
                    }
                }
                return;
            }
            // An invalid footer is fatal only on the FPGA path; bypassed frames never read the
            // footer.
            if (!aptinaImageFooter.IsValid)
            {
                throw new Exception("Invalid image footer produced by FPGA");
            }
            Array.Copy(aptinaImageFooter.HistogramGr, metadata.HistogramGr, 64);
        }

        /// <summary>
        /// When the header is invalid, the result is a zero exposure, Gain.Unknown and tag -1.
        /// </summary>
        private void ExtractExposureData(AptinaImageHeader aptinaImageHeader, ContextImageMetaData metaData)
        {
            if (aptinaImageHeader.IsValid)
            {
                metaData.ExposureTime = AptinaController.ToExposureTime(aptinaImageHeader.EffectiveCoarseIntegrationLines);
                // The digital gain is counted in 1/32 steps; for example, an analog factor of 2
                // with a digital value of 48 gives 2*48/32 = 3.0.
                double factor = aptinaImageHeader.EffectiveAnalogGainFactor * (double)aptinaImageHeader.EffectiveDigitalGainFactor32 / 32.0;
                metaData.Gain = Gain.FromFactor(factor);
                metaData.ExposureAndGainTag = RecoverExposureAndGainTag(aptinaImageHeader);
                return;
            }
            metaData.ExposureTime = TimeSpan.Zero;
            metaData.Gain = Gain.Unknown;
            metaData.ExposureAndGainTag = -1;
        }

        private int RecoverExposureAndGainTag(AptinaImageHeader aptinaImageHeader)
        {
            // Returns -2 when the sensor's auto exposure produced the frame, because such settings
            // were never registered through ConfigureExposureAndPipeline.
            if (aptinaImageHeader.AutoExposureActive)
            {
                return -2;
            }
            return m_exposureTagManager.RecoverExposureAndGainTag(aptinaImageHeader.ExposureRegisterValues, aptinaImageHeader.IsFpgaPipelineBypassed);
        }

        private void SeparateImagePixelsFromMetaData(byte[] grabbedData, ContextImageMetaData metaData)
        {
            // The grabbed buffer must match exactly; any other length throws before either buffer
            // is touched.
            int expectedLength = m_pixels.Length + m_rawMetaData.Length;
            if (grabbedData.Length != expectedLength)
            {
                throw new Exception("Unexpected grabbedPixels length.");
            }
            Array.Copy(grabbedData, 0, m_pixels, 0, m_pixels.Length);
            Array.Copy(grabbedData, m_pixels.Length, m_rawMetaData, 0, m_rawMetaData.Length);
            // The header is parsed from the start of the metadata, and the footer is located after
            // HeaderHeight rows of it.
            AptinaImageHeader aptinaImageHeader = new AptinaImageHeader(m_rawMetaData, Width, default(AptinaRegisterAddresses));
            ExtractExposureData(aptinaImageHeader, metaData);
            AptinaImageFooter aptinaImageFooter = new AptinaImageFooter(m_rawMetaData, Width, HeaderHeight);
            // Uses the bypass flag recorded in the frame header rather than the last requested
            // setting, so a frame taken before a mode change is handled by its own mode.
            ExtractContextHistogram(m_pixels, aptinaImageFooter, aptinaImageHeader.IsFpgaPipelineBypassed, metaData);
            // Bypassed frames are raw Bayer with no extra gain. Processed frames are NV12, and the
            // color processor's ExtraGain is added to the reported gain and also recorded
            // separately.
            if (aptinaImageHeader.IsFpgaPipelineBypassed)
            {
                metaData.PixelFormat = PixelFormatEnum.RawBayer8844;
                metaData.ExtraGainAfterHistogram = Gain.UnitGain;
                return;
            }
            metaData.PixelFormat = PixelFormatEnum.Nv12;
            Gain gain = m_colorProcessorController.ExtraGain;
            metaData.Gain += gain;
            metaData.ExtraGainAfterHistogram = gain;
        }
    }
}
