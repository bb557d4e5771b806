/*
 * Camera-side contract of a plate reader. Almost every query and setting is addressed by a camera
 * name string, the same key used by CamerasFromName. Plates are pushed to subscribers through
 * BestPlateChanged, while images are pulled: callers hand in RawImage instances that the methods
 * fill or, through ref parameters, may replace. The contract also covers input and output pins,
 * exposure and focus control, the region of interest, clock synchronization and the recovery plate
 * feature.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using QualaZo.Common.Utilities.EnumUtility;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.IO;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Positioning;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;
using Lantedor.Geometry;
using Point = System.Drawing.Point;

namespace QualaZo.Common.Objects.PlateReader.Interface
{
    #region

    /// <summary>
    /// Handler type for best-plate notifications. IPlateReaderManager.AsyncBestPlateChanged uses
    /// the same type, so one handler can subscribe to both.
    /// </summary>
    public delegate void PlateEventDelegate(ILicensePlate pBestPlate);

    #endregion

    public interface IPlateReader : IDisposable
    {
        #region Public Properties

        bool BackgroundSubtraction { get; set; }
        string[] CameraNames { get; }
        CameraOrientationType CameraOrientation { get; }
        Dictionary<string, CameraInfo> CamerasFromName { get; }
        Gps CurrentGpsCoords { get; }
        string FirmwareVersion { get; }
        bool IsLicenseValid { get; }
        bool IsLprPaused { get; set; }
        string[] OutputNames { get; }
        DateTime RecoveringUntil { get; }
        string RecoveryPlateNumber { get; set; }
        bool RecoveryResetButton { get; set; }
        string SoftwareVersion { get; }
        bool SynchronizeTimeWithGps { get; set; }
        bool UseAutoExposure { get; set; }
        VersionInfo VersionInfo { get; }

        #endregion

        #region Public Events

        event PlateEventDelegate BestPlateChanged;
        event EventHandler<InputPinStateChangedEventArgs> InputPinStateChanged;
        event Action RecoveryPlateReceived;
        event Action RecoveryResetButtonTriggered;
        event EventHandler<TimeSpan> RecoveryTimeRemaining;

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Pairs with EndZoomAndFocus, which takes the same camera name.
        /// </summary>
        BeginZoomAndFocusResult BeginZoomAndFocus(string cameraName, TimeSpan timeout);

        void EndZoomAndFocus(string cameraName);

        bool ExistsMoreRecentImage(string cameraName, DateTime timeStamp);

        /// <summary>
        /// Forces the LPR to flush its saved camera calibrations. This should only be used for for testing.
        /// To re-calibrate the cameras contextual images, the Gateway should be used to force the calibrations.
        /// </summary>
        void FlushLprCalibrations();

        string GetAssociatedCameraName(string lprCameraName, LprAssociatedType lprAssociated);

        /// <summary>
        /// Because image is passed by ref, the implementation may put a different RawImage in the
        /// caller's variable. Read the variable only after the call, and check the returned quality
        /// before relying on the match.
        /// </summary>
        ImageAssociationQuality GetAssociatedImage(string lprCameraName, ref RawImage image, ImageStamp stamp, LprAssociatedType lprAssociated);

        string GetCameraDescription(string cameraName);

        bool GetCameraEnabled(string cameraName);

        CameraInfo GetCameraInfo(string cameraName);

        Dictionary<string, CameraInfo> GetCameraInfos(bool lprOnly);

        ComponentFirmwareVersion[] GetComponentFirmwareVersions();

        List<string> GetContextCameraNames();

        CameraExposureSettings GetDefaultExposureConfiguration(string cameraName);

        int GetExposure(string cameraName);
        ExposureCapabilities GetExposureCapabilities(string cameraName);

        double GetGain(string cameraName);

        Dictionary<string, bool> GetInputPinDictionary();
        
        bool GetInputPinState(int inputPinIndex);

        bool[] GetInputPinStates();

        /// <summary>
        /// Both overloads return void, so the frame reaches the caller only through the RawImage it
        /// passes in. The two-argument overload has no getLpr flag.
        /// </summary>
        void GetLastImage(string cameraName, RawImage image, bool getLpr);

        void GetLastImage(string cameraName, RawImage image);

        string GetLprCameraNameFromId(uint cameraId);

        /// <summary>
        /// Returns a bool and may replace the caller's image through ref, unlike GetLastImage,
        /// which can only fill the instance it is given.
        /// </summary>
        bool GetNewLastImage(string cameraName, ref RawImage image, DateTime timeStamp);

        ILicensePlate GetNewLicensePlateFromCameraNames(string cameraName, string contextCameraName);

        /// <summary>
        /// index is passed by ref so the method can change it. Reuse the same variable across calls
        /// to keep its updated value.
        /// </summary>
        RawImage GetNextWheelImage(string cameraName, ref int index);

        Dictionary<string, bool> GetOutputPinDictionary();

        OutputState GetOutputState(string outputName);

        double GetPixelAverage(string cameraName, PixelAverageType pixelAverage);

        bool SetDualLaneConfiguration(string cameraName, DualLaneSettings dualLaneSettings);

        double GetRate(string cameraName, RateType rate);

        /// <summary>
        /// Point here is System.Drawing.Point, set by the alias at the top. The image width and
        /// height come back through out parameters with the polygon. SetRegionOfInterest takes
        /// Point2D values plus the same two dimensions.
        /// </summary>
        List<Point> GetRegionOfInterest(string lprCameraName, out int imageWidth, out int imageHeight);

        ISpeedEstimatorController GetSpeedEstimatorController();

        IVehicleDetection GetVehicleDetectionManager();

		void PrepareForSystemTimeChange();

        void SetCameraEnabled(string cameraName, bool isEnabled);

        bool SetExposure(string cameraName, int exposureIndex);

        void SetExposureConfiguration(string cameraName, CameraExposureSettings exposureSettings);

        SetFocusExposureResult SetFocusExposure(string cameraName, double exposureLevel, bool flashEnabled);

        void SetFocusRectangle(string cameraName, Rectangle focusRectangle);

        void SetGain(string cameraName, double gain);

        void SetIris(string cameraName, double absolutePosition);

        void SetOutputState(string outputName, OutputState state);

        void SetRegionOfInterest(string lprCameraName, Lantedor.Geometry.Point2D[] coordinates, int imageWidth, int imageHeight);

        [Obsolete("This method should not be called anymore.")]
        void SetShutterSpeed(string cameraName, int shutterSpeed);

        void SynchronizeCameraClocks();

        bool SynchronizeClock(string sntpServerName);

        /// <summary>
        /// Unlike SynchronizeClock, which returns only a bool, this takes an offset and returns a
        /// DateTime.
        /// </summary>
        DateTime SynchronizeClockFromExtension(double offset);

        void TriggerSingleRead(string lprCameraName);

        void UpdateLastPlate(string cameraName, ILicensePlate licensePlate);

        #endregion
    }
}
