/*
 * Adapts the library's speed estimator controller to the application's controller interface. The
 * constructor configures speed estimation on the launcher adapter, then fetches the controller and
 * re-raises its two calibration events through this class's own events. Most methods forward
 * unchanged to that controller. EditPlate first maps the portal's unit enums and copies the plate
 * corners into new objects. Errors during construction are logged rather than thrown.
 */
using System.IO;
using QualaZo.LPR.Interface.ReadStrategy;
using QualaZo.LPR.Interface.ReadStrategy.SpeedEstimation;
using GenLog = Lantedor.LicensePlateManagement.Logger.Log;
using Sharp.Hal.Emulator;

namespace Lantedor.LicensePlateManagement.PlateReader.Adapters
{
    internal class SpeedEstimationControllerAdapter : Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface.ISpeedEstimatorController
    {
        private const string LogSourceName = "Plate Reader";

        private readonly QualaZo.LPR.Interface.ReadStrategy.SpeedEstimation.ISpeedEstimatorController m_speedEstimatorController;

        public event System.Action CalibrationFinalized;
        public event System.Action<int> CalibrationPlateReceived;

        /// <summary>
        /// Static, so the directory under the hardware factory's cache directory is computed once
        /// and shared by every instance.
        /// </summary>
        private static readonly string s_CalibrationWithEstimatedPoseDirectory =
            Path.Combine(HardwareAbstractionFactory.Current.Directories.GripCacheDir,
                "CalibrationWithEstimatedPose");

        /// <summary>
        /// Configuration must come before GetSpeedEstimatorController, which is asked for the
        /// controller only after ConfigureSpeedEstimation has run.
        /// </summary>
        public SpeedEstimationControllerAdapter(
            QualaZo.Common.Objects.PlateReader.Interface.ILauncherAdapter launcherAdapter,
            IPlateInfoAssociatedImageFetcher imageFetcher,
            QualaZo.Common.Utilities.Calibration.Interface.ICalibrationContext calibrationContext,
            string lprContextName)
        {
            try
            {
                GenLog.LogInformation(LogSourceName, "Turning on speed estimation");

                if (launcherAdapter == null)
                {
                    GenLog.LogError(LogSourceName, "No launcherAdapter.");
                    return;
                }

                var initParams = GetSpeedEstimationInitializationParameters(calibrationContext, imageFetcher, lprContextName);

                launcherAdapter.ConfigureSpeedEstimation(initParams);

                m_speedEstimatorController = launcherAdapter.GetSpeedEstimatorController();

                if (m_speedEstimatorController == null)
                {
                    GenLog.LogError(LogSourceName, "No speed estimation controller found.");
                    return;
                }

                // Each handler re-raises through this class's event; the null-conditional call
                // makes it a no-op when nothing is subscribed.
                m_speedEstimatorController.CalibrationFinalized += () => CalibrationFinalized?.Invoke();

                m_speedEstimatorController.CalibrationPlateReceived += (id) => CalibrationPlateReceived?.Invoke(id);
            }
            catch (System.Exception ex)
            {
                GenLog.LogError(LogSourceName, "Error during speed estimation initialization.", ex);
            }
        }

        public void AddPlateToWaitFor(string plateNumber)
        {
            m_speedEstimatorController.AddPlateToWaitFor(plateNumber);
        }

        public void ClearCalibration()
        {
            m_speedEstimatorController.ClearCalibration();
        }

        public void DeleteCalibrationPlate(int id)
        {
            m_speedEstimatorController.DeleteCalibrationPlate(id);
        }

        public void DeletePlateToWaitFor(int plateToWaitForId)
        {
            m_speedEstimatorController.DeletePlateToWaitFor(plateToWaitForId);
        }

        /// <summary>
        /// All three conversions run before the controller is called, so an unknown unit throws and
        /// the controller receives nothing.
        /// </summary>
        public void EditPlate(int plateId, double? speed, Api.Portal.Models.UnitOfMeasurementSpeed speedUnit, double? plateWidth, Api.Portal.Models.UnitOfMeasurementLength plateWidthUnit, double? plateDistanceToGround, Api.Portal.Models.UnitOfMeasurementLength plateDistanceToGroundUnit, PlateCorners plateCorners, bool deleteOtherPlatesForSamePlateToWaitFor)
        {
            m_speedEstimatorController.EditPlate(plateId, speed, ConvertSpeedUnits(speedUnit), plateWidth, ConvertLengthUnit(plateWidthUnit), plateDistanceToGround, ConvertLengthUnit(plateDistanceToGroundUnit), ConvertCorners(plateCorners), deleteOtherPlatesForSamePlateToWaitFor);
        }

        public object GetCalibrationData()
        {
            return m_speedEstimatorController.GetCalibrationData();
        }

        /// <summary>
        /// The adapter itself implements the application interface, so it returns itself.
        /// </summary>
        public Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface.ISpeedEstimatorController GetController()
        {
            return this;
        }

        public object GetStateSummary()
        {
            return m_speedEstimatorController.GetStateSummary();
        }

        public void StartCalibration()
        {
            m_speedEstimatorController.StartCalibration();
        }

        /// <summary>
        /// Builds new outer and per-image corner objects holding the same Left and Right values; a
        /// null corner set for either image throws.
        /// </summary>
        private static PlateCorners ConvertCorners(PlateCorners plateCorners)
        {
            return new PlateCorners
            {
                CornersInImageA = new PlateCornersInOneImage {Left = plateCorners.CornersInImageA.Left, Right = plateCorners.CornersInImageA.Right},
                CornersInImageB = new PlateCornersInOneImage { Left = plateCorners.CornersInImageB.Left, Right = plateCorners.CornersInImageB.Right }
            };
        }

        /// <summary>
        /// Only centimeters and inches are mapped; any other value throws a plain System.Exception.
        /// </summary>
        private static UnitOfMeasurementLength ConvertLengthUnit(Api.Portal.Models.UnitOfMeasurementLength plateWidthUnit)
        {
            switch (plateWidthUnit)
            {
                case Api.Portal.Models.UnitOfMeasurementLength.Centimeters:
                    return UnitOfMeasurementLength.Centimeters;
                case Api.Portal.Models.UnitOfMeasurementLength.Inches:
                    return UnitOfMeasurementLength.Inches;
                default:
                    throw new System.Exception($"Unknown length unit {plateWidthUnit}");
            }
        }

        /// <summary>
        /// Only kilometers per hour and miles per hour are mapped; any other value throws.
        /// </summary>
        private static UnitOfMeasurementSpeed ConvertSpeedUnits(Api.Portal.Models.UnitOfMeasurementSpeed speedUnit)
        {
            switch (speedUnit)
            {
                case Api.Portal.Models.UnitOfMeasurementSpeed.KilometersPerHour:
                    return UnitOfMeasurementSpeed.KilometersPerHour;
                case Api.Portal.Models.UnitOfMeasurementSpeed.MilesPerHour:
                    return UnitOfMeasurementSpeed.MilesPerHour;
                default:
                    throw new System.Exception($"Unknown speed unit {speedUnit}");
            }
        }

        /// <summary>
        /// Apart from the given context, fetcher and context name, every call passes the same
        /// directory, the literal 1, the fixed tag string and false.
        /// </summary>
        private static SpeedEstimationInitializationParameters GetSpeedEstimationInitializationParameters(
            QualaZo.Common.Utilities.Calibration.Interface.ICalibrationContext calibrationContext,
            IPlateInfoAssociatedImageFetcher imageFetcher, string lprContextName)
        {
            return new SpeedEstimationInitializationParameters(
                calibrationContext, s_CalibrationWithEstimatedPoseDirectory, 
                1, imageFetcher,
                "SharpVDummyTag", false, lprContextName);
        }
    }
}
