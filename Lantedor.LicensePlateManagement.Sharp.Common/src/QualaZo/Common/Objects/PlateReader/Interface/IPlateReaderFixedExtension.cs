/*
 * Fixed-site extension that opens with the reader's instance id, serial number, IP address, reboot
 * and store-and-forward flags and its settings. It then manages a string-keyed dictionary of
 * external system connections. It reports errors and disconnect requests through events and
 * exposes its WCF port, database size and record count.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Geometry;
using QualaZo.Common.Utilities.Geometry;

namespace QualaZo.Common.Objects.PlateReader.Interface
{
	public interface IPlateReaderFixedExtension : IDisposable
	{
		//// Events
		
		////-----------------------------

		event DelegateArgVoid Error;

		event EventHandler DisconnectRequest;

		//// Methods

		////-----------------------------

		Dictionary<string, IExternalSystemConnection> Connections { get; }

		/// <summary>
		/// Disconnects the specified external system.
		/// </summary>
		/// <param name="externalSystemIpAddress">External system ip address.</param>
		bool Disconnect(IPAddress externalSystemIpAddress);

		bool ConnectToExternalSystem(string externalSystem, int wcfPort, bool connect);

		int WcfServicePort { get; }

		/// <summary>
		/// Open takes an IPAddress object, whereas ConnectToExternalSystem takes the address as a
		/// string with a separate WCF port.
		/// </summary>
		void Open(
			Guid plateReaderInstanceId, string serialNumber, IPAddress ipAddress, bool acceptReboot, bool useStoreForward, SecurityCenterExtensionSettings settings);

		//// Properties

		////-----------------------------

		ulong ActualDatabaseSize { get; }

		ulong MaxDatabaseSize { get; }

		int NumberOfDatabaseRecords { get; }

		bool IsConnectedToGateway { get; }

		Point2d Coords { get; }
	}
}
