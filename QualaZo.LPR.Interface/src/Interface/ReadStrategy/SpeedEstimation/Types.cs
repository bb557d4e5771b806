using QualaZo.Common.Utilities.Calibration;
using QualaZo.Common.Utilities.Calibration.Interface;
using QualaZo.Common.Utilities.Geometry;

namespace QualaZo.LPR.Interface.ReadStrategy.SpeedEstimation
{
    public enum SpeedEstimatorStateEnum
    {
        /// <summary>
        /// The state is empty.
        /// </summary>
        Deactivated,

        /// <summary>
        /// The estimator is enabled but not calibrated.
        /// </summary>
        Uncalibrated,

        /// <summary>
        /// The calibration is running is gathering plates images. 
        /// </summary>
        AcquiringDataForCalibration,

        /// <summary>
        /// The calibration is running and is finalizing the calibration.
        /// </summary>
        FinalizingCalibration,

        /// <summary>
        /// The estimator is ready to use the model that was calculated during the last or the loaded calibration.
        /// </summary>
        Calibrated,

        /// <summary>
        /// The estimator has received an error while Uncalibrated; either the calibrator initialization or a successful speed estimation reset the state.
        /// </summary>
        UncalibratedWithError
    }

    public enum ManualActionRequired
    {
        /// <summary>
        /// The calibrator doesn't require manual action.
        /// </summary>
        None,

        /// <summary>
        /// The auto-calibration has been disabled and the user must manually start calibrations.
        /// The calibrator won't attempt to search for plates until started.
        /// </summary>
        StartCalibration,

        /// <summary>
        /// The calibrator needs the list of plates to search for. If it is empty, no plates will be searched and no pose model can be extracted.
        /// </summary>
        EnterAPlateToWaitFor,

        /// <summary>
        /// The calibrator has extracted a speed and distance to ground for enough plates. The user must validate one of the solutions.
        /// The user can validate a solution by editing it while calibrating.
        /// </summary>
        ValidateOneOfTheReceivedPlates,

        /// <summary>
        /// The calibration is finalizing, the final model has an unacceptable accuracy.
        /// To finalize a calibration with unacceptable accuracy, the user must edit the calibration data.
        /// After editing the calibration data, the user can restart the calibration or the calibration will restart once finalization with poor accuracy is done.
        /// </summary>
        EditDataOrRestartCalibration
    }

    /// <summary>
    /// Unit for length related data.
    /// </summary>
    public enum UnitOfMeasurementLength
    {
        Centimeters,
        Inches
    }

    /// <summary>
    /// Unit for speed.
    /// </summary>
    public enum UnitOfMeasurementSpeed
    {
        KilometersPerHour,
        MilesPerHour
    }

    /// <summary>
    /// Describes why a speed estimation failed.
    /// </summary>
    public enum FailureReason
    {
        NoFailure,
        Unknown,
        NotEnoughImages,
        ReadTooShort,
        UnknownPlateDimension,
        DifferentReadsInImages,
        TooCloseToImageBorder,
        TooSmall,
        DisplacementTooSmall
    }

    /// <summary>
    /// Called when the calibration is finalized.
    /// </summary>
    public delegate void CalibrationFinalizedDelegate();

    /// <summary>
    /// Called when the calibrator receives a plate which was expected, or if a matching plate was edited.
    /// </summary>
    /// <param name="plateId">The id of the plate received or edited.</param>
    public delegate void CalibrationPlateReceivedDelegate(int plateId);
}
