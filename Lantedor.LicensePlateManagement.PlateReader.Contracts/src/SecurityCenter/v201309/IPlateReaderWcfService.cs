using System;
using System.ServiceModel;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities;

namespace Lantedor.LicensePlateManagement.PlateReader.Contracts.SecurityCenter.v201309
{
    [ServiceContract(Namespace = "http://qualazo.com/SecurityCenter201309", Name = "PlateReaderWCFService")]
    public interface IPlateReaderWcfService
    {
        /// <summary>
        /// Connect callback to the client by using SecurityCenter IP address and the port specified
        /// by the watchdog(the plate is connected to the service). If false, called unregister (remove the plate).
        /// </summary>
        /// <param name="externalSystemIPAddress">External IP address, Ipv4 is a string of 4 bytes; (ex: "192.168.1.40")</param>
        /// <param name="wcfPort">Port number to use</param>
        /// <param name="connect">Connect to said IP address</param>
        [OperationContract]
        bool ConnectToExternalSystem(string externalSystemIPAddress, int wcfPort, bool connect);

        ///<summary>
        /// Specify a single camera to watch to. Used to filter the kind of events you are interested in
        ///</summary>
        [OperationContract]
        void WatchCamera(string gatewayIPAddress, string cameraName, bool watch);

        ///<summary>
        /// Specify a watch list item type to watch to. Used to filter the kind of events you are interested in
        ///</summary>
        [OperationContract]
        void WatchItem(string gatewayIPAddress, PlateReaderWatchItems item, bool watch);

        [OperationContract]
        void SetCoords(double longitude, double latitude);

        [OperationContract]
        DateTime SynchronizeDateTime(double ms);

        [OperationContract]
        void RebootUnit();

        event DelegateArgVoid Error;

        [OperationContract]
        Guid GetPlateReaderInstanceId();

        /// <summary>
        ///     Delete All Persisted Failed Transfers on this plate reader
        /// </summary>
        /// <returns>Total number of transfers deleted.</returns>
        UInt64 DeletePersistedReads();
    }
}
