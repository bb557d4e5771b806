/*
 * Tracks this reader's links to external systems in a string-keyed Connections dictionary. A link
 * is identified by the external system's IPAddress together with a channel address string. The
 * same pair selects the link when watched cameras and watch items are added or removed. Init
 * supplies the WCF port, serial number, instance id and reboot acceptance, and HandleBestPlate
 * takes each best plate. Database size and record counts are exposed as properties.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Geometry;
using QualaZo.Common.Utilities.Geometry;

namespace QualaZo.Common.Objects.PlateReader.Interface
{
    public interface IExternalSystemConnectionManager : IDisposable
    {
        //// Methods

        ////-----------------------------

        IExternalSystemConnection AddExternalSystemConnection(IPAddress externalSystemIpAddress, string channelIpAddress, int externalSystemWcfPort);

        void AddWatchCamera(IPAddress externalSystemIpAddress, string channelIpAddress, string cameraName);

        void AddWatchItem(IPAddress externalSystemIpAddress, string channelIpAddress, PlateReaderWatchItems item);

        void Clear();

        Dictionary<string, IExternalSystemConnection> Connections { get; }

        IExternalSystemConnection FindConnection(string externalSystemUrl);

        void Init(int wcfServicePort, string serialNumber, Guid plateReaderInstanceId, bool acceptRebootRequests);

        void HandleBestPlate(ILicensePlate bestPlate);

        void RemoveExternalSystemConnection(IPAddress externalSystemIpAddress, string channelIpAddress);

        void RemoveWatchCamera(IPAddress externalSystemIpAddress, string channelIpAddress, string cameraName);

        void RemoveWatchItem(IPAddress externalSystemIpAddress, string channelIpAddress, PlateReaderWatchItems item);

        /// <summary>
        /// Longitude comes first here, then latitude, so keep that order when passing GPS values.
        /// </summary>
        void SetCoords(double longitude, double latitude);

        //// Properties

        ////-----------------------------

        ulong ActualDatabaseSize { get; }

        int NumberOfDatabaseRecords { get; }

        ulong MaxDatabaseSize { get; }

        string SharpFriendlyName { get; set; }

        Point2d Coords { get; }
    }
}
