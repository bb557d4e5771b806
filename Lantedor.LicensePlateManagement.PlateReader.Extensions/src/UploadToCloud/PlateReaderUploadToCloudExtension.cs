using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Timers;
using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Imaging;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Networking;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using Microsoft.Azure.Devices.Client;
using Sharp.Hal.Emulator;
using Sharp.Interfaces;
using QualaZo.Common.Utilities.Geometry;
using Lantedor.LicensePlateManagement.Logger;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.UploadToCloud
{
    // Lantedor's namespace Lantedor.Network hides a Network class imported at file level: name the class here.
    using Network = Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Networking.Network;

    // Class declaration for Plate Reader extension
    public class PlateReaderUploadToCloudExtension : IPlateReaderExtension
    {
        #region Settings constants

        // This is the Azure server to connect to by default
        private const string DefaultHostname = "SharpUploadMainHub.azure-devices.net";

        #endregion

        #region Interface IPlateReaderExtension

        // The source bane for logs
        public const string SourceName = "UploadToCloudExtension";

        // The interface to certificate manager
        private readonly ICertificateManager m_certificateManager;

        // The temporary license plate data copy
        private ILicensePlate m_licensePlate;

        // The interface to log client
        private ILogClient m_logClient;

        // The packer for messages
        private MessagePacker m_messagePacker;

        // The interface to Plate Reader Manager
        private readonly IPlateReaderManager m_plateReaderManager;

        // The interface to the transport
        private ITransport m_transport;

        // The interface to the packer for data
        private IDataPacker m_dataPacker;

        // The parsed settings of the extension
        private UploadToCloudExtensionSettings m_settings;

        // System info cached so that we don't regenerate them everytime
        private byte[] m_systemInfo;

        // Task currently running
        private Task m_task;

        // Timer for sampling last image
        private Timer m_timer;

        // Count in bytes for uploaded data
        private long m_uploadedBytes;

        // Count of uploaded images
        private int m_uploadedCount;
        /// <summary>
        /// Retrieves the coordinates of the plate reader.
        /// </summary>
        public Point2d Coords { get; }

        /// <summary>
        /// Gets a list of key / value pairs which identify the extension.
        /// </summary>
        public Dictionary<string, string> Details => new Dictionary<string, string>
        {
            {
                "Hostname",
                GatewayConnection != DefaultHostname
                    ? GatewayConnection + " (override)"
                    : $"{DefaultHostname} (default)"
            },
            {
                "ConnectionState",
                ((m_transport != null) ? m_transport.ConnectionState : ConnectionState.NotSet).ToString()
            },
            {"UploadedCount", m_uploadedCount.ToString(CultureInfo.InvariantCulture)},
            {"UploadedBytes", m_uploadedBytes.ToString(CultureInfo.InvariantCulture)},
            {"ConnectionTime", m_connectionStopwatch.Elapsed.ToString("g")},
            {"CertificateThumbprint", m_transport?.CertificateThumbprint ?? "None"},
            {"DeviceId", m_transport?.DeviceId ?? "None"}
        };

        /// <summary>
        /// Gets connection string with override.
        /// </summary>
        public string GatewayConnection
        {
            get
            {
                if (!string.IsNullOrEmpty(m_settings?.HostNameOverride))
                {
                    return m_settings.HostNameOverride;
                }

                return DefaultHostname;
            }
        }

        /// <summary>
        /// Return true when the client use has the update service to update to this plugin
        /// </summary>
        public bool HasUpdaterServiceClient => false;

        /// <summary>
        /// Returns true if the client is currently connected to the gateway. Return false otherwise.
        /// </summary>
        public bool IsConnectedToGateway => m_transport?.IsConnected ?? false;

        /// <summary>
        /// Gets the name of the extension.
        /// </summary>
        public string Name => PlateReader.Configuration.SharpExtensions.UploadToCloudExtension.Name;

        /// <summary>
        /// Gets the version of the extension.
        /// </summary>
        public string Version => PlateReader.Configuration.SharpExtensions.UploadToCloudExtension.Version;

        #endregion

        #region Private fields

        // The stopwatch for connection        
        private readonly Stopwatch m_connectionStopwatch = new Stopwatch();

        // The lock for task
        private readonly object m_taskLock = new object();

        // The stopwatch used to measure the max upload rate
        private readonly Stopwatch m_throttleStopwatch = new Stopwatch();

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="plateReaderManager">The interface to plate reader manager</param>
        /// <param name="certificateManager">The interface to certificate manager</param>
        public PlateReaderUploadToCloudExtension(IPlateReaderManager plateReaderManager,
            ICertificateManager certificateManager)
        {
            m_plateReaderManager = plateReaderManager;
            m_certificateManager = certificateManager;
        }

        /// <summary>
        /// Method called when the best plate has changed
        /// </summary>
        /// <param name="licensePlate">License plate data</param>
        private void OnBestPlateChanged(ILicensePlate licensePlate)
        {
            try
            {
                // Ignore the event if we don't have a transport yet
                if (m_transport == null)
                {
                    return;
                }

                lock (m_taskLock)
                {
                    // Ignore the call if a task is already running
                    if (m_task != null && !m_task.IsCompleted)
                    {
                        return;
                    }

                    // If we're over the max upload rate, discard this message
                    if (m_throttleStopwatch.IsRunning && m_throttleStopwatch.Elapsed < m_settings.TimeSpanBetweenUploads)
                    {
                        m_logClient.LogDebug(SourceName,
                            string.Format(
                                "Read won't be uploaded to Cloud: not enough time was elapsed since last transmission. Time remaining: {0}",
                                m_settings.TimeSpanBetweenUploads - m_throttleStopwatch.Elapsed));
                        return;
                    }
                    var stream = m_dataPacker.Pack(licensePlate, m_settings, m_systemInfo, SamplingReason.BestRead);

                    if (stream == null)
                    {
                        return;
                    }

                    m_task = Task.Factory.StartNew(async () =>
                    {
                        await UploadAsync(stream);
                        stream.Dispose();
                        m_throttleStopwatch.Restart();
                    }).Unwrap();
                }
            }
            catch (Exception ex)
            {
                m_logClient.LogError(SourceName, "Error when processing best read in upload to cloud extension.", ex);
            }
        }

        /// <summary>
        /// Method called when timer has elapsed
        /// </summary>
        /// <param name="sender">timer that has elapsed</param>
        /// <param name="e">Event arguments</param>
        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            lock (m_taskLock)
            {
                // Ignore and restart if upload task is still on-going
                if (m_task != null && !m_task.IsCompleted)
                {
                    m_timer?.Start();
                    return;
                }

                m_task = Task.Factory.StartNew(async () =>
                {
                    if (m_timer == null)
                    {
                        return;
                    }

                    try
                    {
                        await UploadLastImage();
                    }
                    catch (Exception ex)
                    {
                        m_logClient.LogError(SourceName, "Error in the timer triggered upload.", ex);
                    }
                    finally
                    {
                        m_timer?.Start();
                    }
                }).Unwrap();
            }
        }

        #region Interface IPlateReaderExtension

        /// <summary>
        /// Method called when extension is closing
        /// </summary>
        public void Close()
        {
            var timer = m_timer;
            m_timer = null;
            if (timer != null)
            {
                timer.Elapsed -= OnTimerElapsed;
                timer.Stop();
                timer.Close();
                timer.Dispose();
            }

            if (ShouldSendBestReads())
            {
                m_plateReaderManager.AsyncBestPlateChanged -= OnBestPlateChanged;
            }

            SendDataOnDisconnect();

            m_transport?.Close();
            m_dataPacker = null;
            m_transport = null;
            m_dataPacker = null;
            m_messagePacker = null;
        }

        /// <summary>
        /// Method called when extension is opening
        /// </summary>
        /// <param name="xmlExtensionSettings">The xml extension setting value</param>
        /// <param name="acceptReboot">True if system is allowed to reboot</param>
        public void Open(string xmlExtensionSettings, bool acceptReboot)
        {
            var logger = new LogClient();
            var fileSystem = new FileSystem();
            Open(xmlExtensionSettings,
                acceptReboot,
                logger,
                HardwareAbstractionFactory.Current,
                () => new AzureIoTHubTransport(
                    new AuthenticationMethodProvider(new DeviceIdProvider(), logger, m_certificateManager),
                    logger,
                    (hostname, authenticationMethod) =>
                        AzureIoTHubDeviceClientWrapper.Create(hostname, authenticationMethod, TransportType.Http1)),
                () => new DataPacker(new ImageCompressor(), fileSystem, new NonSensitiveUserConfigurationGenerator(fileSystem), logger));
        }

        /// <summary>
        /// Method called when extension is opening
        /// </summary>
        /// <param name="xmlExtensionSettings">The xml extension setting value</param>
        /// <param name="acceptReboot">True if system is allowed to reboot</param>
        /// <param name="logClient">Interface to log client</param>
        /// <param name="hardwareAbstraction">Interface to hardware abstraction</param>
        /// <param name="transportProvider">Provider for transport</param>
        /// <param name="dataPackerProvider">Provider for data packer</param>
        public void Open(string xmlExtensionSettings,
            bool acceptReboot,
            ILogClient logClient,
            IHardwareAbstraction hardwareAbstraction,
            Func<ITransport> transportProvider,
            Func<IDataPacker> dataPackerProvider)
        {
            m_logClient = logClient;

            // Parse the settings set by the user
            m_settings = GetSettings(xmlExtensionSettings);

            // Check for existing certificate
            CheckForValidCertificate();

            m_transport = transportProvider();
            m_transport.Open(GatewayConnection);

            m_messagePacker = new MessagePacker(Version);

            m_dataPacker = dataPackerProvider();

            m_uploadedCount = 0;
            m_uploadedBytes = 0;
            m_connectionStopwatch.Restart();

            if (ShouldSendAllImages())
            {
                m_timer = new Timer
                {
                    AutoReset = false,
                    Interval = m_settings.TimeSpanBetweenUploads.TotalMilliseconds
                };
                m_timer.Elapsed += OnTimerElapsed;
            }

            lock (m_taskLock)
            {
                m_task = SendDataOnConnect(hardwareAbstraction);
            }

            if (ShouldSendBestReads())
            {
                m_plateReaderManager.AsyncBestPlateChanged += OnBestPlateChanged;
            }
        }

        /// <summary>
        /// Method called when extension is waiting for the task
        /// </summary>
        /// <param name="timeout">Timeout value</param>
        /// <returns>Returns <c>true</c> if the task succeeds</returns>
        public bool TaskWait(TimeSpan timeout)
        {
            Task task;
            lock (m_taskLock)
            {
                task = m_task;
            }

            return task?.Wait(timeout) ?? true;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Method to check for certificate
        /// </summary>
        private void CheckForValidCertificate()
        {
            var macAddress = Network.GetMacAddress().Replace("-", ""); // Sent by the service as all capital anyway.
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                foreach (var certificate in store.Certificates)
                {
                    if (certificate.SubjectName.Name.Contains(macAddress))
                    {
                        m_logClient?.LogInformation(SourceName,
                            $"The UploadToCloud certificate was found (valid until {certificate.NotAfter.ToString("yyyy-MM-dd")}).");
                        return;
                    }
                }
            }
            finally
            {
                store.Close();
            }

            m_logClient?.LogInformation(SourceName,
                $"The UploadToCloud certificate was not found. Need to create one for '{macAddress}'. Extension will not work.");
        }

        /// <summary>
        /// Method to get settings
        /// </summary>
        /// <param name="xmlSettings">xml setting values</param>
        /// <returns>Settings values</returns>
        private UploadToCloudExtensionSettings GetSettings(string xmlSettings)
        {
            // User defined settings
            try
            {
                if (!string.IsNullOrEmpty(xmlSettings))
                {
                    return UploadToCloudExtensionSettings.Deserialize(xmlSettings);
                }
            }
            catch (Exception exception)
            {
                m_logClient.LogError(SourceName, "Error when interpreting settings.", exception);
            }

            return UploadToCloudExtensionSettings.Default;
        }

        /// <summary>
        /// Method to send data when connection is open
        /// </summary>
        /// <returns>task</returns>
        private async Task SendDataOnConnect(IHardwareAbstraction hardwareAbstraction)
        {
            var connectTime = DateTime.UtcNow;

            // Get Sharp OS version
            var sharpOsVersion = m_plateReaderManager?.PlateReader?.SoftwareVersion ?? "Unknown";

            m_systemInfo = null;

            // Send connect message
            try
            {
                var message = new ConnectMessage
                {
                    ConnectTime = connectTime,
                    ExtensionVersion = Version,
                    SharpOsVersion = sharpOsVersion
                };
                await m_transport.SendEventAsync(m_messagePacker.Pack(message));
            }
            catch (Exception ex)
            {
                m_logClient.LogError(SourceName, "Error when sending ConnectMessage.", ex);
            }

            // Collect and send system information
            try
            {
                var systemInfo = m_dataPacker.PackSystemInfo(hardwareAbstraction, sharpOsVersion, m_settings);
                m_systemInfo = systemInfo;

                if (systemInfo != null)
                {
                    var systemInfoName = $"{connectTime.ToString("O").Replace(":", "_")}_CONNECTIONINFO.zip";
                    using (var stream = new MemoryStream(systemInfo, false))
                    {
                        await m_transport.UploadAsync(systemInfoName, stream);
                    }

                    m_uploadedBytes += systemInfo.Length;
                }
            }
            catch (Exception exception)
            {
                m_logClient.LogError(SourceName, "Error when sending system info.", exception);
            }

            m_timer?.Start();
        }

        /// <summary>
        /// Method to send data on disconnect
        /// </summary>
        private void SendDataOnDisconnect()
        {
            // Send last message if possible
            try
            {
                // Wait for current task to finish (5 seconds timeout)
                Task task;
                lock (m_taskLock)
                {
                    task = m_task;
                }

                if (task != null && !task.IsCompleted && !task.Wait(TimeSpan.FromSeconds(5)))
                {
                    m_logClient.LogWarning(SourceName, "Task is stuck. Disconnecting anyway.");
                }

                if (m_transport != null && m_messagePacker != null)
                {
                    var message = new DisconnectMessage
                    {
                        DisconnectTime = DateTime.UtcNow
                    };
                    m_transport.SendEventAsync(m_messagePacker.Pack(message)).Wait(TimeSpan.FromSeconds(5));
                }
            }
            catch (Exception exception)
            {
                m_logClient.LogError(SourceName, "Error when sending data on disconnect", exception);
            }
        }

        /// <summary>
        /// Method to check if best reads can be sent
        /// </summary>
        /// <returns><c>bool</c> return true if best reads can be sent</returns>
        private bool ShouldSendBestReads()
        {
            return m_settings.Mode == UploadToCloudExtensionSettings.ModeEnum.BestReads
                   || m_settings.Mode == UploadToCloudExtensionSettings.ModeEnum.Both;
        }

        private bool ShouldSendAllImages()
        {
            return m_settings.Mode == UploadToCloudExtensionSettings.ModeEnum.TimeSpanBetweenUploads
                   || m_settings.Mode == UploadToCloudExtensionSettings.ModeEnum.Both;
        }

        /// <summary>
        /// Method to upload images
        /// </summary>
        /// <param name="stream">Stream values</param>
        /// <returns>Task</returns>
        private async Task UploadAsync(Stream stream)
        {
            try
            {
                var uploadName = Guid.NewGuid() + ".zip";
                var streamLength = stream.Length;
                var success = await m_transport.UploadAsync(uploadName, stream);
                if (success)
                {
                    m_uploadedCount++;
                    m_uploadedBytes += streamLength;
                }
            }
            catch (Exception ex)
            {
                m_logClient.LogError(SourceName, "Error when uploading data.", ex);
            }
        }

        /// <summary>
        /// Method to upload last image
        /// </summary>
        /// <returns>Task</returns>
        private async Task UploadLastImage()
        {
            var LaneList = from kvp in m_plateReaderManager.PlateReader.CamerasFromName
                           where kvp.Value.Purpose == CameraPurposeType.Lpr || kvp.Value.Purpose == CameraPurposeType.ContextLpr
                           select kvp.Key;
            foreach (string lane in LaneList)
            {
                if (m_licensePlate == null)
                {
                    // Load shared license plate test object            
                    m_licensePlate = m_plateReaderManager.PlateReader.GetNewLicensePlateFromCameraNames(lane, null);
                    if (m_licensePlate == null)
                    {
                        m_logClient.LogError(SourceName, "Cannot construct LicensePlate.");
                        return;
                    }
                }

                m_plateReaderManager.PlateReader.UpdateLastPlate(lane, m_licensePlate);

                // This is also updated by OCR but allows us to refresh at sample rate instead of 10FPS.
                using (var stream = m_dataPacker.Pack(m_licensePlate, m_settings, m_systemInfo, SamplingReason.Timer))
                {
                    await UploadAsync(stream);
                }
            }
        }
        #endregion
    }
}
