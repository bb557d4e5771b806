using System;
using System.Collections.Generic;
using Lantedor.LicensePlateManagement.PlateReader.Contracts.SecurityCenter.v201309;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.SecurityCenter.v201309.WcfService
{
    /// <summary>
    /// An extension interface for the <see cref="IPlateReaderWcfService"/>.
    /// A plate-reader extension can use this functionality to call certain functions not explicitly available in <see cref="IPlateReaderWcfService"/>.
    /// </summary>
    public interface IPlateReaderWcfServiceExtended : IPlateReaderWcfService, IDisposable
    {
        /// <summary>
        /// Gets the external system connections.
        /// </summary>
        Dictionary<string, ExternalSystemConnection> Connections { get; }

        /// <summary>
        /// Gets the WCF service port number.
        /// </summary>
        int WcfServicePort { get; }

        /// <summary>
        /// Gets the number of database records.
        /// </summary>
        int NumberOfDatabaseRecords { get; }

        /// <summary>
        /// Indicates if the LPM server is connected to a gateway.
        /// </summary>
        bool IsConnectedToGateway { get; }
    }
}
