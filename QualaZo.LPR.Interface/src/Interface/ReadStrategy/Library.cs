using System;
using System.Collections.Generic;
using QualaZo.Common.Utilities;
using QualaZo.Common.Utilities.Calibration.Interface;
using QualaZo.Common.Utilities.Geometry;
using QualaZo.LPR.Interface.ReadStrategy.SpeedEstimation;

namespace QualaZo.LPR.Interface.ReadStrategy
{
    /// <summary>
    /// The possible read strategy choices for most applications.
    /// </summary>
    public enum StrategyType
    {
        /// <summary>Strategy for reading fast moving cars (e.g. traffic) where we can't be sure if the car will remain in the capture zone for a good sequence.</summary>
        FastMovingPlate,
        /// <summary>Strategy for reading cars not running or possibly a slow moving car (e.g. parking).</summary>
        SlowMovingPlate,
        /// <summary>Strategy for reading only really good quality "read now" type captures.</summary>
        GateControl,
        /// <summary>Strategy for views of car as they pass through capture zone (like far away fixed or mobile site)</summary>
        FreeFlow,
        /// <summary>Strategy that picks the first two good candidates.</summary>
        PlateSpinner,
        /// <summary>Strategy for multiple cameras that each only have a few frames to capture cars.</summary>
        Triggered,
        /// <summary>Used only for logging purposes. LPR is not being used.</summary>
        NoStrategy,
        /// <summary>Optical character recognition only (ReadingMode.OcrOnly).</summary>
        OCR
    }

    public static class Names
    {
        public const string Dll = "QualaZo.LPR.ReadStrategy.dll";
    }

    public interface IReadStrategy
    {
        void Init(StrategyType pStrategy, string[] pAnsiOcrEquivalents, bool pSeverePlateSimilarity, string cameraName);
        void Init(StrategyType pStrategy, string[] pAnsiOcrEquivalents, bool pSeverePlateSimilarity);

        event EventHandler<BestReadEventArgs> PlateChanged;
        event EventHandler<OutOfStrategyEventArgs> PlateOutOfQueue;

        int QueueSize { get; }

        string CameraName { get; set; }
        
        float FpsLimit { get; }
        void EmptyQueue();

        bool IsInQueue(object asyncState);
        void TriggerEvent(DateTime triggerTimeStamp, TriggerConfiguration triggerConfiguration, object context);
        void CloseAllForms(bool definitive);
    }
    
    public interface ISingleReadStrategy : IReadStrategy
    {
        void AddPlate(PlateInfo pPlateInfo, object asyncState);
        void AddNoPlate(NoPlateInfo pNoPlateInfo, object asyncState);
    }

    /// <summary>
    /// An object capable of fetching associated images to a plate info.
    /// </summary>
    public interface IPlateInfoAssociatedImageFetcher
    {
        /// <summary>
        /// Fetches the source image of a Lpr, matching the provided objects.
        /// The browsing of the asyncState is implementation dependent, and could either be to navigate in a queue or search objects.
        /// </summary>
        /// <param name="plateInfo">The plate info to return the image for.</param>
        /// <param name="asyncState">The plate info to search for.</param>
        /// <returns>The image corresponding to the search. null if not found.</returns>
        ISimpleImage GetSourceLprImage(PlateInfo plateInfo, object asyncState);
    }

    public interface IReadStrategyAndPositionAnalytics : IReadStrategy
    {
        void ConfigureRelativeMotion(CameraOrientation cameraOrientation, IPlateInfoAssociatedImageFetcher imageFetcher);

        /// <summary>
        /// This will configure the speed estimation for plates read by this LPRManager.
        /// </summary>
        /// <param name="initializationParameters">Parameters for the initialization of the speed estimation.</param>
        void ConfigureSpeedEstimation(SpeedEstimationInitializationParameters initializationParameters);

        ISpeedEstimatorController GetSpeedEstimatorController();

        void ConfigurePlateDistanceCalculation(ICalibrationContext calibrationContext, Point3d cameraPosition,
            double cameraPanAngle, double cameraTiltAngle, double cameraRollAngle);

        void AddPlates(NoPlateInfo noPlateInfo, IReadOnlyList<PlateInfo> pPlateInfo, object asyncState);
    }

    public interface IMultiReadStrategy : IReadStrategyAndPositionAnalytics
    {
        void SetRegions(string[] strategyNames);
    }

    /// <summary>
    /// Called when a calibration context with a calculated pose estimation is available.
    /// </summary>
    /// <param name="calibrationContext">The calibration context holding the pose estimation.</param>
    public delegate void CalibrationContextWithPoseEstimationCalculatedHandler(ICalibrationContext calibrationContext);
}
