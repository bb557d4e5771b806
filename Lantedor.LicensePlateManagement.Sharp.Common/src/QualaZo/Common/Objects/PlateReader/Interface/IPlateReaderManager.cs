/*
 * Top-level owner of a plate reader. It builds the IPlateReader through PlateReaderFactory and
 * extensions through ExtensionFactory, and is set up by Initialize from hardware and user
 * configuration. It exposes the resulting PlateReader, the loaded extension, the certificate,
 * streaming and network settings. It relays reader activity to its own subscribers through events
 * such as AsyncBestPlateChanged and the recovery events. It also handles LPM protocol connect,
 * disconnect and time-sync requests, reboots, restarts and update preparation.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Networking;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities;
using Sharp.DualH264Streamer;
using System.Drawing;

namespace QualaZo.Common.Objects.PlateReader.Interface
{
	public interface IPlateReaderManager : IDisposable
	{
		/// <summary>
		/// A delegate rather than a ready instance, so the reader is created only when the manager
		/// invokes it.
		/// </summary>
		Func<IPlateReader> PlateReaderFactory { get; set; }

		IPlateReaderExtensionFactory ExtensionFactory { get; set; }

		//// Methods
		////-----------------------------

		X509Certificate2 ActiveCertificate { get; }

		string SerialNumber { get; }

		IPlateReader PlateReader { get; }

		void Initialize(HardwareConfiguration hardwareConfiguration, UserConfiguration userConfiguration);

		VehicleDetectionPolygonValidity CheckPolygonValidity(int width, int height, IEnumerable<Point> polygon);

        bool SupportImmViewer { get; set; }

		ExtensionType ExtentionType { get; }

		RtspEncodingType EncodingType { get; }
		IH264Unit H264Unit { get; }

		bool IsIts();

		ContextDependentOptions GetContextDependentOptions(string context);

	    IPlateReaderExtension LoadedExtension { get; }

	    LpmProtocolStatus LpmProtocolStatus { get; set; }

        /// <summary>
        /// Occurs when the LPM Protocols wants to connect.
        /// </summary>
        event Action LpmProtocolConnect;

        /// <summary>
        /// Occurs when the LPM Protocols sends an order to force the patroller to synchronize its time.
        /// </summary>
        event Action LpmProtocolForceSynchronizeTime;

        /// <summary>
        /// Occurs when the LPM Protocols wants to disconnect.
        /// </summary>
        event Action LpmProtocolDisconnect;
        /// <summary>
        /// C# lets only the declaring type raise an event, so other code reports a new thumbprint
        /// through TriggerCertificateThumbprintChanged.
        /// </summary>
        event EventHandler<ThumbprintUpdateEventArgs> CertificateThumbprintChanged;

	    LastActivities GetLastActivities();

	    event PlateEventDelegate AsyncBestPlateChanged;

		bool LoadExtension(string name, string version);
		bool Reboot(ClientApplicationType clientApplicationType);
		void RestartPlateReader();

		/// <summary>
		/// Setups the time server.
		/// </summary>
		void SetupTimeServer(TimeSynchronizationSettings settings);

		bool UpdateUserConfiguration(string xmlUserConfiguration);

		/// <summary>
		/// Returns void, whereas IPlateReader.SetDualLaneConfiguration returns a bool.
		/// </summary>
		void SetDualLaneConfiguration(string cameraName, DualLaneSettings settings);
		bool UseApiStorage { get; set; }

		List<string> RtspStreams { get; }

		INetworkSettingsManager NetworkSettingsManager { get; }

		bool AcceptReboot { get; }

		bool IsSecured { get; }

        event EventHandler PlateReaderRestarted;

		void PrepareForUpdate();

		/// <summary>
		/// These recovery events use EventHandler and Action&lt;TimeSpan&gt;, while IPlateReader
		/// declares Action and EventHandler&lt;TimeSpan&gt;, so forwarding between them needs
		/// adapting handlers.
		/// </summary>
		event EventHandler RecoveryBestPlateReceived;

		event EventHandler RecoveryResetButtonTriggered;

		event Action<TimeSpan> RecoveryTimeRemaining;

		void TriggerCertificateThumbprintChanged(string certificateThumbPrint);

		Dictionary<string, string> UploadToCloudDetails { get; }

		long SetupBestPlatePerSecondCounter();

		void SwitchTimeSynchronization();

		void DisableExtensions();

		/// <summary>
        /// Disable LPM protocol so the controls are grayed out
        /// </summary>
        void DisableLpmProtocol();
	}
}
