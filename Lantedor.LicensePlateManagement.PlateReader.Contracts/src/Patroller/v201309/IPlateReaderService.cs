/*
 * Declares the duplex, session-bound WCF contract through which a caller drives a plate reader:
 * registering clients, querying and tuning cameras (exposure, gain, enable state), pulling raw
 * images, pausing LPR, and starting or ending recordings and plate saving. SessionMode.Required
 * means the endpoint binding must support sessions. CallbackContract lets the service invoke
 * IPlateReaderCallback on the caller over the same channel. The ServiceKnownType list registers
 * four types with the serializer so they are accepted where a parameter or return is declared more
 * loosely, such as object.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using QualaZo.Common.Objects.PlateReader.Interface;
using QualaZo.Common.Objects.PlateReader.Service.Interface;
using QualaZo.Common.Utilities;
using EnumUtility = QualaZo.Common.Utilities.EnumUtility;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;

namespace Lantedor.LicensePlateManagement.PlateReader.Contracts.Patroller.v201309
{
    /// <summary>
    ///     WCF interface for PlateReaderService (See the method descriptions in the PlateReader.cs class)
    ///     Warning: Do not change the order of the methods. New methods should be appended at the end of the class.
    /// </summary>
    [ServiceContract(Namespace = "http://qualazo.com/Patroller201309", Name = "PlateReaderService",
        CallbackContract = typeof (IPlateReaderCallback), SessionMode = SessionMode.Required)]
    [ServiceKnownType(typeof (PlateReaderServiceLprAssociatedType))]
    [ServiceKnownType(typeof (PlateReaderServicePixelAverageType))]
    [ServiceKnownType(typeof (PlateReaderServiceRateType))]
    [ServiceKnownType(typeof (PlateReaderClient))]
    public interface IPlateReaderService : IDisposable
    {
        [OperationContract]
        void Initialize();

        [OperationContract]
        string GetFirmwareVersion();

        [OperationContract]
        ComponentFirmwareVersion[] GetComponentFirmwareVersions();

        [OperationContract]
        string GetSoftwareVersion();

        [OperationContract]
        string GetSerialNumber();

        [OperationContract]
        IPlateReaderExtension GetLoadedExtension();

        [OperationContract]
        bool GetConnected();

        /// <summary>
        /// The argument is typed object, so the serializer can only carry a runtime type it knows,
        /// such as one of the ServiceKnownType entries on the contract.
        /// </summary>
        [OperationContract]
        void TestConnection(object state);

        [OperationContract]
        bool ExistsClient(string clientName);

        [OperationContract]
        void SaveFile(string path, string contents);

        [OperationContract]
        string ReadAllText(string path);

        /// <summary>
        /// Obsolete only raises a compiler warning for callers; this operation and the next stay in
        /// the contract and remain reachable over the wire.
        /// </summary>
        [OperationContract]
        [Obsolete("This method should not be called anymore.")]
        void SetShutterSpeed(int shutterSpeed);

        [OperationContract]
        [Obsolete("This method should not be called anymore.")]
        void SetShutterSpeedToAuto();

        [OperationContract]
        void AddClient(PlateReaderClient client);

        [OperationContract]
        void RemoveClient(string clientName);

        [OperationContract]
        List<PlateReaderClient> GetClients();

        [OperationContract]
        string GetMachineName();

        /// <summary>
        /// WCF needs a unique operation name per contract, and this overload shares its C# name
        /// with the bool GetNewLastImage below, so Name gives it a distinct wire name.
        /// </summary>
        [OperationContract(Name = "GetNewLastImage2")]
        PlateReaderServiceRawImage GetNewLastImage(string cameraName, DateTime timestamp);

        [OperationContract]
        PlateReaderServiceRawImage GetLastImage(string cameraName, bool getLpr);

        /// <summary>
        /// Renamed for the same reason as GetNewLastImage2: the void GetLastImageAndResize below is
        /// an overload with the same C# name.
        /// </summary>
        [OperationContract(Name = "GetLastImageAndResize2")]
        PlateReaderServiceRawImage GetLastImageAndResize(string cameraName,
            ImageResizeParameters resizeParams, bool getLpr);

        /// <summary>
        /// The ref image is sent with the request and replaced by the value in the reply, so the
        /// caller sees whatever the service leaves in it; the bool is returned separately.
        /// </summary>
        [OperationContract]
        bool GetNewLastImage(string cameraName, ref PlateReaderServiceRawImage image,
            DateTime timestamp);

        [OperationContract]
        void GetLastImageAndResize(string cameraName, ref PlateReaderServiceRawImage image,
            bool resize, bool getLpr);

        /// <summary>
        /// index is also ref, so its value after the call comes back to the caller in the reply
        /// alongside the returned image.
        /// </summary>
        [OperationContract]
        PlateReaderServiceRawImage GetNextWheelImage(string cameraName, ref int index);

        [OperationContract]
        bool ExistsMoreRecentImage(string cameraName, DateTime timestamp);

        /// <summary>
        /// One-way: the caller does not wait for a reply and gets no fault if the operation fails,
        /// which is also why it and StopGrabbingTireImages may only return void.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void StartGrabbingTireImages(string cameraName, DateTime timestamp, int interval);

        [OperationContract(IsOneWay = true)]
        void StopGrabbingTireImages();

        [OperationContract]
        bool GetLprPaused();

        [OperationContract]
        void SetLprPaused(bool enabled);

        [OperationContract]
        bool GetCameraEnabled(string cameraName);

        [OperationContract]
        void SetCameraEnabled(string cameraName, bool enabled);

        [OperationContract]
        Dictionary<string, PlateReaderServiceCameraInfo> GetCamerasFromName();

        [OperationContract]
        PlateReaderServiceCameraInfo GetCameraInfo(string cameraName);

        [OperationContract]
        string[] GetCameraNames();

        [OperationContract]
        List<string> GetLprCameraNames();

        [OperationContract]
        List<string> GetContextCameraNames();

        [OperationContract]
        List<string> GetTireCameraNames();

        /// <summary>
        /// Auto exposure is read and set without a camera name, while exposure and gain below take
        /// one per call.
        /// </summary>
        [OperationContract]
        bool GetUseAutoExposure();

        [OperationContract]
        void SetUseAutoExposure(bool enabled);

        [OperationContract]
        int GetExposure(string cameraName);

        [OperationContract]
        bool SetExposure(string cameraName, int exposure);

        [OperationContract]
        void SetGain(string cameraName, double gain);

        [OperationContract]
        double GetGain(string cameraName);

        [OperationContract]
        EnumUtility.CameraOrientationType GetCameraOrientation(string clientName);

        [OperationContract]
        Dictionary<string, PlateReaderServiceCameraInfo> GetCameraInfos(bool lprOnly);

        [OperationContract]
        string GetAssociatedCameraName(string lprCameraName, PlateReaderServiceLprAssociatedType lprAssociated);

        [OperationContract]
        void StartDateTimeSynchronization();

        [OperationContract]
        PlateReaderServiceLicensePlate GetLastPlate(string cameraName);

        [OperationContract]
        double GetRate(string cameraName, PlateReaderServiceRateType rate);

        [OperationContract]
        double GetPixelAverage(string cameraName, PlateReaderServicePixelAverageType pixelAverage);

        [OperationContract]
        bool StartRecording(string cameraName, string movieName);

        [OperationContract]
        bool EndRecording(string cameraName);

        [OperationContract]
        bool StartSavingPlateInfo(string cameraName, string folderName);

        [OperationContract]
        bool EndSavingPlateInfo(string cameraName);

        /// <summary>
        /// Without OperationContract this member is not exposed to remote callers; like Dispose
        /// from IDisposable, it is only reachable through an in-process implementation of the
        /// interface.
        /// </summary>
        ConnectionState GetConnectedState();
    }
}
