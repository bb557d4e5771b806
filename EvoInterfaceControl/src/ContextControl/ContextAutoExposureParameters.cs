using System;
using EvoInterfaceControl.ContextControl.AutoExposure;
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.ContextControl
{
    /// <summary>
    /// Settings of the context camera auto exposure: the exposure/gain range it walks in steps of
    /// ExposureStepFactor, the mean luma it aims at, the proportional filter, and the iris and flash
    /// controllers it drives.
    /// </summary>
    public class ContextAutoExposureParameters
    {
        public enum ContextAutoExposureTypeEnum
        {
            Proportional
        }

        public ContextAutoExposureTypeEnum ContextAutoExposureType { get; set; }

        public TimeSpan MinExposureTime { get; set; }

        public TimeSpan MaxExposureTime { get; set; }

        public double MinGainDecibels { get; set; }

        public double MaxGainDecibels { get; set; }

        public double TargetMeanLuma { get; set; }

        public double ExposureStepFactor { get; set; }

        public double ExposureStepFactorLimit { get; set; }

        public double KFactorIntegral { get; set; }

        public double RelativeChangeThatCausesImmediateLargeIncrease { get; set; }

        public double RelativeChangeThatCausesImmediateLargeDecrease { get; set; }

        public bool UseAutoIris { get; set; }

        public AutoIrisParameters AutoIrisParameters { get; set; }

        public bool UseFlash { get; set; }

        public ContextFlashControllerParameters FlashControllerParameters { get; set; }

        public ContextAutoExposureParameters()
        {
            ContextAutoExposureType = ContextAutoExposureTypeEnum.Proportional;
            MinExposureTime = TimeSpanUtilities.FromMicroseconds(50);
            MaxExposureTime = TimeSpanUtilities.FromMillisecondsAccurate(20);
            MinGainDecibels = 0;
            MaxGainDecibels = 24;
            TargetMeanLuma = 1000;
            ExposureStepFactor = 1.1;
            ExposureStepFactorLimit = 2.0;
            KFactorIntegral = 0.3;
            RelativeChangeThatCausesImmediateLargeIncrease = 4.0;
            RelativeChangeThatCausesImmediateLargeDecrease = 0.25;
            UseAutoIris = false;
            AutoIrisParameters = new AutoIrisParameters();
            UseFlash = false;
            FlashControllerParameters = new ContextFlashControllerParameters();
        }

        public ContextAutoExposureParameters(ContextAutoExposureParameters parameters)
        {
            ContextAutoExposureType = parameters.ContextAutoExposureType;
            MinExposureTime = parameters.MinExposureTime;
            MaxExposureTime = parameters.MaxExposureTime;
            MinGainDecibels = parameters.MinGainDecibels;
            MaxGainDecibels = parameters.MaxGainDecibels;
            TargetMeanLuma = parameters.TargetMeanLuma;
            ExposureStepFactor = parameters.ExposureStepFactor;
            ExposureStepFactorLimit = parameters.ExposureStepFactorLimit;
            KFactorIntegral = parameters.KFactorIntegral;
            RelativeChangeThatCausesImmediateLargeIncrease = parameters.RelativeChangeThatCausesImmediateLargeIncrease;
            RelativeChangeThatCausesImmediateLargeDecrease = parameters.RelativeChangeThatCausesImmediateLargeDecrease;
            UseAutoIris = parameters.UseAutoIris;
            AutoIrisParameters = new AutoIrisParameters(parameters.AutoIrisParameters);
            UseFlash = parameters.UseFlash;
            FlashControllerParameters = new ContextFlashControllerParameters(parameters.FlashControllerParameters);
        }
    }
}
