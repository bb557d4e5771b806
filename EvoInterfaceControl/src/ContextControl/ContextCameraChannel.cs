using System;
using System.Drawing;
using System.Threading.Tasks;
using EvoInterfaceControl.AptinaControl;
using EvoInterfaceControl.ContextControl.AutoExposure;
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.ContextControl
{
    /// <summary>
    /// The context (colour) camera channel: the grabber (sensor, FPGA colour pipeline, VDMA), the
    /// lens iris, and the exposure control joined together. Exposure requests, manual or from the
    /// auto exposure, go through the ExposureSettingsMultiplexer to the PipelineConfigurator, which
    /// configures the grabber; each grabbed image gets its mean luma, feeds the auto exposure, goes
    /// through the software pipeline when that is chosen, and is handed to the subscribers.
    /// </summary>
    internal class ContextCameraChannel : IContextCameraChannel, ICmosVersionProvider
    {
        private const int HistogramBinCount = 64;
        private const double HistogramFullScale = 4096.0;

        private readonly ContextCameraGrabber m_grabber;
        private readonly LensControllerWrapper m_lens;
        private readonly ExposureSettingsMultiplexer m_multiplexer;
        private readonly PipelineConfigurator m_pipelineConfigurator;
        private readonly IContextAutoExposure m_autoExposure;
        private readonly SoftwarePipeline m_softwarePipeline;
        private readonly OffsetEstimator m_offsetEstimator;
        private readonly ParametersStabilityLatencyCounter m_irisStabilityLatencyCounter = new ParametersStabilityLatencyCounter();
        private readonly double m_frameRate;
        private readonly SensorSpecificParameters m_sensorSpecificParameters;
        private bool m_autoExposureRunning;

        public event Action<string> CmosVersionFound;
        public event NewImageReceivedDelegate NewImageReceived;
        public event NewContextImageReceivedDelegate NewContextImageReceived;

        public ContextCameraChannel(ContextCameraChannelStartParameters startParameters, IFpgaMemoryAccess fpgaMemoryAccess, GpioAccess gpioAccess,
            TimebaseController timebaseController, ContextCameraChannelDependencyInjectionFactory factory)
        {
            m_frameRate = startParameters.FrameRate;
            var colorAdaptationMatrices = ColorAdaptationMatrices.GetColorAdaptationMatrices(startParameters.Sensor);
            var sensorSpecificParameters = new SensorSpecificParameters(startParameters.Sensor);
            m_sensorSpecificParameters = sensorSpecificParameters;

            m_grabber = new ContextCameraGrabber(fpgaMemoryAccess, gpioAccess, timebaseController, colorAdaptationMatrices);
            m_lens = new LensControllerWrapper(factory.LensControllerSupplier(), startParameters.IrisMinFraction, startParameters.RelativeApertureTable);
            m_multiplexer = new ExposureSettingsMultiplexer();
            m_pipelineConfigurator = new PipelineConfigurator(m_grabber.MaxGain, sensorSpecificParameters);
            m_autoExposure = new ContextAutoExposureProportional(startParameters.IrisMinFraction, sensorSpecificParameters);
            m_offsetEstimator = new OffsetEstimator(new Size(m_grabber.Width, m_grabber.Height));
            if (startParameters.AllowSoftwarePipeline)
            {
                m_softwarePipeline = new SoftwarePipeline(new Size(m_grabber.Width, m_grabber.Height), colorAdaptationMatrices, m_pipelineConfigurator);
                m_softwarePipeline.ProcessedImageReady += RaiseNewImage;
            }

            m_autoExposure.NewExposureRequested += m_multiplexer.OnRequestByAutoExposure;
            m_multiplexer.NewExposureRequested += m_pipelineConfigurator.OnSetExposure;
            m_multiplexer.IrisChangeRequested += OnIrisChangeRequested;
            m_pipelineConfigurator.GrabberConfigurationRequested += m_grabber.ConfigureExposureAndPipeline;
            m_offsetEstimator.CalibrationDataReady += m_grabber.ConfigureFixedPatternNoiseRemoval;
            m_grabber.NewImageReceived += OnGrabberNewImageReceived;
            m_grabber.CmosVersionFound += s => CmosVersionFound?.Invoke(s);

            FixedPatternNoiseCalibrationParameters = new ContextFixedPatternNoiseCalibrationParameters();
        }

        public bool Ready { get; internal set; }

        public int Width => m_grabber.Width;

        public int Height => m_grabber.Height;

        public Gain MinGain => m_grabber.MinGain;

        public double MinGainDecibels => MinGain.Decibels;

        public Gain MaxGain => m_grabber.MaxGain + m_sensorSpecificParameters.AllowedExtraGrain;

        public double MaxGainDecibels => MaxGain.Decibels;

        public TimeSpan MinExposureTime => m_grabber.MinExposureTime;

        public TimeSpan MaxExposureTime => TimeSpanUtilities.Min(m_grabber.MaxExposureTime,
            TimeSpanUtilities.FromSecondsAccurate(1.0 / m_frameRate) - m_grabber.ReadoutTime);

        public TimeSpan ExposureTimeStep => AptinaController.ToExposureTime(1);

        public int TotalGrabbedDataLengthBytes => m_grabber.TotalGrabbedDataLengthBytes;

        public ISensorRegisterAccess SensorRegisterAccess => m_grabber.SensorRegisterAccess;

        public ILog AutoExposureVerboseLog
        {
            set { m_autoExposure.VerboseLog = value; }
        }

        public TestPattern TestPattern
        {
            get { return m_grabber.TestPattern; }
            set { m_grabber.TestPattern = value; }
        }

        public ContextPipelineType PipelineType
        {
            get { return m_pipelineConfigurator.PipelineType; }
            set
            {
                if (value == ContextPipelineType.Software && m_softwarePipeline == null)
                    throw new InvalidOperationException("The software pipeline is not allowed by the start parameters.");
                m_pipelineConfigurator.PipelineType = value;
                m_multiplexer.ReApply();
            }
        }

        public ContextFixedPatternNoiseCalibrationParameters FixedPatternNoiseCalibrationParameters { get; set; }

        public ContextFixedPatternNoiseRemovalParameters FixedPatternNoiseRemovalParameters
        {
            get { return m_pipelineConfigurator.FixedPatternNoiseRemovalParameters; }
            set { m_pipelineConfigurator.FixedPatternNoiseRemovalParameters = value; }
        }

        public ColorPipelineParameters ColorPipelineParameters
        {
            get { return m_pipelineConfigurator.ColorPipelineParameters; }
            set { m_pipelineConfigurator.ColorPipelineParameters = value; }
        }

        public void SetManualExposureAndGain(TimeSpan exposureTime, double gainDecibels, int tag)
        {
            SetManualExposureGainAndFlash(exposureTime, gainDecibels, 0.0, tag);
        }

        public void SetManualExposureGainAndFlash(TimeSpan exposureTime, double gainDecibels, double flashFraction, int tag)
        {
            SetManualExposureGainAndFlash(exposureTime, Gain.FromDecibels(gainDecibels), flashFraction, tag);
        }

        public void SetManualExposureGainAndFlash(TimeSpan exposureTime, Gain gain, double flashFraction, int tag)
        {
            AssertChannelIsReady();
            m_autoExposureRunning = false;
            m_multiplexer.SetManualExposureGainAndFlash(exposureTime, gain, flashFraction, tag);
        }

        public void StartAutoExposure(ContextAutoExposureParameters parameters)
        {
            AssertChannelIsReady();
            m_multiplexer.StartAutoExposure(parameters.ContextAutoExposureType, parameters);
            m_autoExposure.Start(parameters);
            m_autoExposureRunning = true;
        }

        public void IrisExecuteCommand(IrisCommand irisCommand)
        {
            AssertChannelIsReady();
            m_multiplexer.IrisExecuteCommand(irisCommand);
        }

        public void ApplyColorPipelineParametersToFpga()
        {
            m_multiplexer.ReApply();
        }

        public void SetSolidColor(ushort red, ushort greenRed, ushort greenBlue, ushort blue)
        {
            m_grabber.SetSolidColor(red, greenRed, greenBlue, blue);
        }

        public void ForceStaticOffsetCalibrationData(byte[] compressedOffsets, short[] decompressionLut, short offsetMultiplier)
        {
            var size = new Size(Width, Height);
            var calibrationData = new FixedPatternNoiseCalibrationData(new Mono32Image(size), new Mono8Image(compressedOffsets, size),
                decompressionLut, Gain.UnitGain, Gain.UnitGain, offsetMultiplier);
            m_grabber.ConfigureFixedPatternNoiseRemoval(calibrationData);
            m_softwarePipeline?.UpdateFixedPatternNoiseCalibrationData(calibrationData);
        }

        public void SaveFixedPatternNoiseCalibratorInternalImagesForDebug()
        {
            m_offsetEstimator.SaveInternalImagesForDebug();
        }

        public double ReadTemperatureCelcius()
        {
            return m_grabber.ReadTemperatureCelcius();
        }

        internal void PowerOn()
        {
            m_grabber.PowerOn();
        }

        internal void Init()
        {
            m_grabber.Init(m_frameRate);
        }

        internal void CheckIfRunning()
        {
            m_grabber.CheckIfRunning();
        }

        internal void PrepareToSync(TimeSpan exposureTime)
        {
            m_grabber.PrepareToSync(exposureTime);
        }

        internal void FinishSync()
        {
            m_grabber.FinishSync();
        }

        internal void ProtectAgainstDmaControl()
        {
            m_grabber.ProtectAgainstDmaControl();
        }

        internal uint[] GetVdmaStatus()
        {
            return m_grabber.GetVdmaStatus();
        }

        internal Task StopAsync()
        {
            Ready = false;
            m_autoExposureRunning = false;
            m_grabber.PowerOff();
            return Task.FromResult(0);
        }

        internal void GiveNextImage(byte[] bytes, DateTime timeStamp, TimeSpan timeSpan, long frameIndex, int lag)
        {
            bool isIrisStable = m_irisStabilityLatencyCounter.ImageIsReceived(m_lens.IsChanging, lag + 1);
            m_grabber.GiveNextImage(bytes, timeStamp, timeSpan, frameIndex, m_lens.RelativeAperture, !isIrisStable);
        }

        /// <summary>
        /// Mean of the green-red histogram (64 bins over the 12-bit range), brought back to the
        /// sensor's output by the extra gain applied after the histogram was taken.
        /// </summary>
        internal static double GetCorrectedMeanLuma(IContextImageMetaData metaData)
        {
            long count = 0;
            double sum = 0;
            var histogram = metaData.HistogramGr;
            for (int bin = 0; bin < histogram.Length; bin++)
            {
                count += histogram[bin];
                sum += histogram[bin] * (bin + 0.5) * (HistogramFullScale / HistogramBinCount);
            }
            if (count == 0)
                return 0;
            double extraGain = metaData.ExtraGainAfterHistogram.ScaleFactor > 0 ? metaData.ExtraGainAfterHistogram.ScaleFactor : 1.0;
            return sum / count / extraGain;
        }

        private void OnGrabberNewImageReceived(byte[] pixels, IContextImageMetaData metaData)
        {
            m_multiplexer.OnGrabberNewImageReceived(metaData.ExposureAndGainTag);
            metaData.CorrectedMeanLuma = GetCorrectedMeanLuma(metaData);
            if (m_autoExposureRunning)
            {
                m_autoExposure.SetNextExposure(metaData);
            }

            if (m_softwarePipeline != null && PipelineType == ContextPipelineType.Software)
            {
                m_softwarePipeline.ProcessImage(pixels, metaData);
                return;
            }
            RaiseNewImage(pixels, metaData);
        }

        private void RaiseNewImage(byte[] pixels, IContextImageMetaData metaData)
        {
            NewContextImageReceived?.Invoke(pixels, metaData);
            NewImageReceived?.Invoke(pixels, metaData);
        }

        private void OnIrisChangeRequested(IrisCommand irisCommand)
        {
            m_irisStabilityLatencyCounter.SetToUnstable();
            m_lens.Execute(irisCommand);
        }

        private void AssertChannelIsReady()
        {
            if (!Ready)
                throw new Exception("Channel is not ready yet.");
        }
    }
}
