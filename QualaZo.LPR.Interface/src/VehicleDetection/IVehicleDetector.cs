/*
 * Declares the vehicle detector contract and its event delegates. Initialize receives calibration
 * directory, camera index, field of view, validation region, image size, orientation and log, and
 * returns a bool. Process takes each frame's arguments, an object to copy and expected positions,
 * and also returns a bool. Results leave through events: vehicles that left, with or without a
 * plate, false positives, calibration selection or rejection, and ObjectRelinquished for objects
 * no longer in use.
 */
using QualaZo.LPR.Interface;
using System.Collections.Generic;


using System.Drawing;

namespace QualaZo.LPR.VehicleDetection
{
    /// <summary>
    /// Handlers receive three untyped objects for the start, end and middle of a track, plus event
    /// arguments; VehicleLeft, VehicleLeftWithLicensePlate and FalsePositiveLeft all share this
    /// signature.
    /// </summary>
    public delegate void VehicleLeftHandler(object startingObject, object endingObject, object middleTrackObject,
        VehicleLeftEventArg vehicleLeftEventArg);

    public delegate void VehicleLeftForCalibrationHandler(object startingObject, object endingObject,
        object middleTrackObject, VehicleLeftForCalibrationEventArg vehicleLeftForCalibrationEventArg);
    
    /// <summary>
    /// Called when a VehicleEntry is no longer used and can be recycled.
    /// </summary>
    /// <param name="objectToRelinquish">The VehicleEntry to recycle.</param>
    public delegate void ObjectRelinquishedHandler(object objectToRelinquish);

    public interface IVehicleDetector
    {
        event VehicleLeftHandler VehicleLeft;
        event VehicleLeftHandler VehicleLeftWithLicensePlate;
        event VehicleLeftHandler FalsePositiveLeft;
        event VehicleLeftForCalibrationHandler VehicleSelectedForCalibration;
        event VehicleLeftForCalibrationHandler VehicleRejectedForCalibration;
        event ObjectRelinquishedHandler ObjectRelinquished;

        bool Initialize(string calibrationDirectory, string guid, int cameraIndex,
            Rectangle lprFovInContextImage, ValidationRegion validationRegion, Size imageSize,
            CameraOrientation cameraOrientation, QualaZo.Common.Utilities.ILog log);
        bool Process(LprArguments lprArguments, object objectToCopy, List<PointF> expectedObjectPosition);
        void ReportState(bool dumpState, bool dumpMemory, bool invertLines);
        void TriggerRecalibration();

        AutoCalibrationStatus AutoCalibrationStatus { get; }
    }
}
