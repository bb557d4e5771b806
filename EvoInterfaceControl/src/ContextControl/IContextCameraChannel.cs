/*
 * Extends ICameraChannel with context-camera controls. It adds a second image event that carries
 * IContextImageMetaData, plus auto-exposure start, test patterns and a pipeline choice. It also
 * holds color pipeline parameters and the settings for fixed-pattern-noise calibration and
 * removal.
 */
using System;
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.ContextControl
{
    public interface IContextCameraChannel : ICameraChannel
    {
        event NewContextImageReceivedDelegate NewContextImageReceived;

        /// <summary>
        /// Write-only: auto-exposure verbose output goes to the ILog set here.
        /// </summary>
        ILog AutoExposureVerboseLog { set; }

        TimeSpan ExposureTimeStep { get; }

        TestPattern TestPattern { get; set; }

        /// <summary>
        /// Chooses among the Fpga, Software and Bypass values of ContextPipelineType.
        /// </summary>
        ContextPipelineType PipelineType { get; set; }

        ContextFixedPatternNoiseCalibrationParameters FixedPatternNoiseCalibrationParameters { get; set; }

        ContextFixedPatternNoiseRemovalParameters FixedPatternNoiseRemovalParameters { get; set; }

        ColorPipelineParameters ColorPipelineParameters { get; set; }

        void StartAutoExposure(ContextAutoExposureParameters parameters);

        void ApplyColorPipelineParametersToFpga();

        void SetSolidColor(ushort red, ushort greenRed, ushort greenBlue, ushort blue);

        void ForceStaticOffsetCalibrationData(byte[] compressedOffsets, short[] decompressionLut, short offsetMultiplier);

        void SaveFixedPatternNoiseCalibratorInternalImagesForDebug();
    }
}
