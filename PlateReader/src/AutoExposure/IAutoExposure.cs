/*
 * Declares both sides of auto exposure. IAutoExposure is fed exposure information, reports its
 * state and how many exposures it offers to LPR. The camera interface is how exposure gets
 * applied: as one index with an iris command, as a repeated frame within a sequencer, or as a
 * whole sequence.
 */
using System;
using Lantedor.CameraExposureUtilities;
using Lantedor.LicensePlateManagement.PlateReader.Cameras;

namespace Lantedor.LicensePlateManagement.PlateReader.AutoExposure
{
    internal interface IAutoExposure : IDisposable
    {
        void SetExposure(AutoExposureInfo exposureInfo);

        int ExposureCountForLpr { get; }

        string ExposureCustomField { get; }

        IAutoExposureState GetState();

        void SetRequestedExposureIndexByLpr(AutoExposureInfo exposureInfo, int requestedExposureIndexByLpr);
    }

    internal interface IAutoExposureControllableCamera
    {
        void SetExposureByAutoExposure(
            int exposureIndex,
            IrisCommand irisCommand);

        void SetRepeatedExposureByAutoExposure(
            int sequencerFrameIndex,
            int sequencerFrameCount,
            ExposureTimeGainFlashTag exposure);

        void SetExposureSequenceByAutoExposure(
            System.Collections.Generic.IReadOnlyList<ExposureTimeGainFlashTag> exposures,
            bool stopRepeatedCommands);
    }
}
