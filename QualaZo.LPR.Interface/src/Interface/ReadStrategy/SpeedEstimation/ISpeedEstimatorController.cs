namespace QualaZo.LPR.Interface.ReadStrategy.SpeedEstimation
{
    /// <summary>
    /// An API to control the SpeedEstimator.
    /// </summary>
    public interface ISpeedEstimatorController
    {
        /// <summary>
        /// Gets the current estimator state.
        /// </summary>
        /// <returns></returns>
        SpeedEstimationStateSummary GetStateSummary();

        /// <summary>
        /// Gets the current information about the calibration;
        /// </summary>
        /// <returns></returns>
        CalibrationData GetCalibrationData();

        /// <summary>
        /// Starts a calibration.
        /// The calibration will end when all plates have been received.
        /// </summary>
        void StartCalibration();

        /// <summary>
        /// Enters a plate to wait for info in the calibration data.
        /// This will generate a unique id, associate it to the plate and return it.
        /// </summary>
        /// <param name="plateNumber">The plate number with subnational and country info when of a plate to wait for.</param>
        /// <returns>The id assigned to the new PlateToWaitForAndReceivedPlates.</returns>
        int AddPlateToWaitFor(string plateNumber);

        /// <summary>
        /// Edits a plate in the calibration data. The matching is done between the plate to wait for and the plate received ids.
        /// </summary>
        /// <param name="plateId">The id of the plate to edit.</param>
        /// <param name="speed">The path speed when a plate was read.</param>
        /// <param name="speedUnit">The unit of the speed.</param>
        /// <param name="plateWidth">The path width as detected from the two images of the plate.</param>
        /// <param name="plateWidthUnit">The unit of the width.</param>
        /// <param name="plateDistanceToGround">The distance to ground detected from the two images of the plate.</param>
        /// <param name="plateDistanceToGroundUnit">The unit of the distance to ground.</param>
        /// <param name="plateCorners">The four corners of the plate in the two images, used to extract the plate width and distance to ground.</param>
        /// <param name="deleteOtherPlatesForSamePlateToWaitFor">
        /// Deletes all other plates linked to the same PlateToWaitForAndReceivedPlates
        /// to make it unambiguous for calculating the Poses.
        /// </param>
        void EditPlate(
            int plateId,
            double? speed,
            UnitOfMeasurementSpeed speedUnit,
            double? plateWidth,
            UnitOfMeasurementLength plateWidthUnit,
            double? plateDistanceToGround,
            UnitOfMeasurementLength plateDistanceToGroundUnit,
            PlateCorners plateCorners,
            bool deleteOtherPlatesForSamePlateToWaitFor);

        /// <summary>
        /// Deletes a plate in the calibration data. If no more plate exist for the plate to wait for,
        /// the PlateToWaitForAndReceivedPlates is also deleted.
        /// </summary>
        /// <param name="id">The id of the plate to delete.</param>
        void DeleteCalibrationPlate(int id);

        /// <summary>
        /// Deletes a plate to wait for in the calibration data.
        /// </summary>
        /// <param name="plateToWaitForId">The id of the plate to delete.</param>
        void DeletePlateToWaitFor(int plateToWaitForId);

        /// <summary>
        /// Delete prefetched ANPR data.
        /// </summary>
        void ClearCalibration();

        /// <summary>
        /// Called when a finalization is completed.
        /// </summary>
        event CalibrationFinalizedDelegate CalibrationFinalized;

        /// <summary>
        /// Called when a received plate could be matched to an expected plate to wait for,
        /// or an edit resulted in receiving a new plate.
        /// </summary>
        event CalibrationPlateReceivedDelegate CalibrationPlateReceived;
    }
}
