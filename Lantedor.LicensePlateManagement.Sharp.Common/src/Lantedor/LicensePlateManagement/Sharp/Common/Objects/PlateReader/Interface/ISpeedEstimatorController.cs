/*
 * Contract for speed calibration: callers start or clear a calibration, name plates to wait for,
 * and edit or delete calibration plates by integer id. Speed, plate width and height above ground
 * are each nullable and paired with an explicit unit. Events report each received calibration
 * plate id and the finalized calibration.
 */
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Models;
using System;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface
{
    public interface ISpeedEstimatorController
    {
        event Action<int> CalibrationPlateReceived;

        event Action CalibrationFinalized;

        void DeletePlateToWaitFor(int plateId);

        void DeleteCalibrationPlate(int plateId);

        object GetCalibrationData();

        void ClearCalibration();

        void StartCalibration();

        void EditPlate(int plateId, double? speed, UnitOfMeasurementSpeed speedUnit, double? plateWidth, UnitOfMeasurementLength plateWidthUnit, double? plateDistanceToGround, UnitOfMeasurementLength plateDistanceToGroundUnit, QualaZo.LPR.Interface.ReadStrategy.SpeedEstimation.PlateCorners plateCorners, bool deleteOtherPlatesForSamePlateToWaitFor);

        void AddPlateToWaitFor(string plateNumber);

        object GetStateSummary();
    }
}
