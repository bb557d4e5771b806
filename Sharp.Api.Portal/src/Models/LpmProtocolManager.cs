/*
 * Relays plate reads from a plate reader to a Security Center client. The mediator's best-plate
 * events compress the images, attach GPS coordinates and put each plate on an in-memory queue of
 * up to ten; when the queue is full, the plate goes to store-and-forward storage instead. Connect
 * creates a fresh client, wires its events and starts a background thread that takes plates from
 * the queue (refilling from storage when empty) and uploads them, retrying until success or
 * shutdown. Settings are kept in memory and persisted as JSON at DefaultFilePath, so Configure or
 * a trigger-connect event can start a session. Disconnect and Dispose stop the thread through the
 * m_clientDisposed and m_disposed flags plus the auto-reset event, while the queue itself is
 * guarded by locking on it.
 */
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Lantedor.LicensePlateManagement.Protocol.Client.Entities;
using Lantedor.LicensePlateManagement.Protocol.Client.Logger.Interfaces;
using Lantedor.LicensePlateManagement.Protocol.Client.Net;
using Lantedor.LicensePlateManagement.Protocol.Client.Net.EventArguments;
using Lantedor.LicensePlateManagement.Protocol.Common.Models;
using Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Controllers;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Models.LpmProtocol;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Geometry;
using QualaZo.Common.Utilities.Geometry;
using QualaZo.LPR.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Networking;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Xml;
using Lantedor.LicensePlateManagement.Logger;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sharp.Hal.Emulator;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Models
{
  /// <summary>
  /// Defines the <see cref="LpmProtocolManager"/>.
  /// </summary>
  public class LpmProtocolManager : ILpmProtocolManager, IDisposable
  {
    #region Private methods

    /// <summary>
    /// Defines the ListSize.
    /// </summary>
    private const int ListSize = 10;

    /// <summary>
    /// Defines the m_emptyImage.
    /// </summary>
    private readonly byte[] m_emptyImage = new byte[0];

    /// <summary>
    /// Defines the m_fileSystem.
    /// </summary>
    private readonly IFileSystem m_fileSystem;

    /// <summary>
    /// Defines the m_hardwareConfiguration.
    /// </summary>
    private readonly IHardwareConfiguration m_hardwareConfiguration;

    /// <summary>
    /// Defines the m_lpmProtocolMediator.
    /// </summary>
    private readonly ILpmProtocolMediator m_lpmProtocolMediator;

    /// <summary>
    /// Defines the m_pendingPlates.
    /// </summary>
    private readonly Queue<IStorageLicensePlate> m_pendingPlates = new Queue<IStorageLicensePlate>();

    /// <summary>
    /// Defines the m_plateAvailableEvent.
    /// </summary>
    private readonly AutoResetEvent m_plateAvailableEvent = new AutoResetEvent(false);

    /// <summary>
    /// Defines the m_storeForwardManager.
    /// </summary>
    private readonly IStoreForwardManager m_storeForwardManager;

    /// <summary>
    /// Defines the m_clientDisposed.
    /// </summary>
    private bool m_clientDisposed;

    /// <summary>
    /// Defines the m_currentPlate.
    /// </summary>
    private IStorageLicensePlate m_currentPlate;

    /// <summary>
    /// Defines the m_disposed.
    /// </summary>
    private bool m_disposed;

    /// <summary>
    /// Defines the m_lastPosition.
    /// </summary>
    private Point2d m_lastPosition;

    /// <summary>
    /// Defines the m_lpmProtocolSettings.
    /// </summary>
    private LpmProtocolSettings m_lpmProtocolSettings;

    /// <summary>
    /// Defines the m_pendingPlatesProcessingThread.
    /// </summary>
    private Thread m_pendingPlatesProcessingThread;

    /// <summary>
    /// Defines the m_transmitContextImages.
    /// </summary>
    private bool m_transmitContextImages;

    /// <summary>
    /// Defines the m_transmitLprImages.
    /// </summary>
    private bool m_transmitLprImages;

    /// <summary>
    /// Defines the DefaultFilePath.
    /// </summary>
    public static string DefaultFilePath = HardwareAbstractionFactory.Current.Files.LpmProtocolSettingsPath;

    /// <summary>
    /// Defines the LpmProtocolSourceName.
    /// </summary>
    internal static string LpmProtocolSourceName = "LpmProtocol";

    /// <summary>
    /// Initializes a new instance of the <see cref="LpmProtocolManager"/> class.
    /// </summary>
    /// <param name="lpmProtocolMediator">The lpmProtocolMediator<see cref="ILpmProtocolMediator"/>.</param>
    /// <param name="storeForwardManager">The storeForwardManager<see cref="IStoreForwardManager"/>.</param>
    /// <param name="fileSystem">The fileSystem<see cref="IFileSystem"/>.</param>
    /// <param name="hardwareConfiguration">The hardwareConfiguration<see cref="IHardwareConfiguration"/>.</param>
    public LpmProtocolManager(ILpmProtocolMediator lpmProtocolMediator, IStoreForwardManager storeForwardManager, IFileSystem fileSystem, IHardwareConfiguration hardwareConfiguration)
    {
      // Only the mediator is checked, because the constructor dereferences it right away to
      // subscribe to its events; the other dependencies are stored as given.
      if (lpmProtocolMediator == null)
      {
        throw new ArgumentNullException("m_lpmProtocolMediator", "The LpmProtocolMediator instance has not been specified.");
      }

      m_lpmProtocolMediator = lpmProtocolMediator;
      // These mediator events drive the whole lifecycle: new plates, disconnect, connect, forced
      // time sync and certificate thumbprint changes.
      m_lpmProtocolMediator.BestPlateChanged += OnBestPlateChanged;
      m_lpmProtocolMediator.Disconnect += OnDisconnect;
      m_lpmProtocolMediator.TriggerConnect += OnTriggerConnect;
      m_lpmProtocolMediator.ForceSynchronizeTime += OnForceSynchronizeTime;
      m_lpmProtocolMediator.CertificateThumbprintChanged += UpdateCertificateThumbprint;
      m_storeForwardManager = storeForwardManager;
      m_hardwareConfiguration = hardwareConfiguration;
      m_fileSystem = fileSystem;
      // Fallback coordinates for plates taken while the reader has no current GPS fix; they stay
      // at the default point until OnGpsCoordinatesChanged records a position.
      m_lastPosition = default(Point2d);
    }

    /// <summary>
    /// The OnBestPlateChanged.
    /// </summary>
    /// <param name="bestPlate">The bestPlate<see cref="ILicensePlate"/>.</param>
    private void OnBestPlateChanged(ILicensePlate bestPlate)
    {
      // If protocol is disabled, ignore the event
      if (!IsConfigured) { return; }

      var message = "Receive Plate : " + bestPlate.Read;
      Log.LogInformation(LpmProtocolSourceName, message);

      // See Jira ID BUG 56880 : Store and forward duplication
      // Streaming images from SD card could create a mismatch of images 
      // Forcing compress the image to keep a valid image from store and forward.
      if (!bestPlate.LprSubImage.IsCompressed)
      {
        bestPlate.LprSubImage.Compress();
      }

      if (!bestPlate.ContextImage.IsCompressed)
      {
        bestPlate.ContextImage.Compress();
      }

      // Prefers the reader's live fix; otherwise uses the last position kept by
      // OnGpsCoordinatesChanged, which is the default point if none has arrived yet.
      var gpsCoordinates = m_lpmProtocolMediator.PlateReader.CurrentGpsCoords?.Location ?? m_lastPosition;
      var plate = new StorageLicensePlate(bestPlate, gpsCoordinates);

      // The same lock guards the queue in GetNextPlate and SavePendingPlatesInStoreForward, so the
      // upload thread and this handler never touch it at once.
      lock (m_pendingPlates)
      {
        // Wait until the mutex is free before saving in SF
        if (m_pendingPlates.Count < ListSize)
        {
          // Below ListSize the plate stays in memory: with 9 plates queued it becomes the 10th,
          // but with 10 queued the next one falls through to store-and-forward.
          m_pendingPlates.Enqueue(plate);
          m_plateAvailableEvent.Set();
          return;
        }

        // When the queue is full and UseApiStorage is off, SavePlateInStoreForward returns without
        // storing, so this plate is not kept anywhere.
        SavePlateInStoreForward(plate);
        // Still wakes the upload thread, which pulls stored plates back through GetNextPlate once
        // the queue empties.
        m_plateAvailableEvent.Set();
      }
    }

    /// <summary>
    /// The delta is the scheduled time minus the current UTC time, e.g. an update scheduled 2 s
    /// ahead gives +2000 ms passed to the reader.
    /// </summary>
    private void OnClockUpdateScheduled(object sender, ClockSyncEventArgs e)
    {
      // Compare the adjustment delta between the LPM clock and the updated/scheduled Lantedor clock update
      var delta = e.UpdatedDateTimeUtc - DateTime.UtcNow;
      m_lpmProtocolMediator.PlateReader.SynchronizeClockFromExtension(delta.TotalMilliseconds);
    }

    /// <summary>
    /// OnConnectionChanged.
    /// </summary>
    /// <param name="sender">The sender<see cref="object"/>.</param>
    /// <param name="e">The e<see cref="ConnectionChangedEventArgs"/>.</param>
    private void OnConnectionChanged(object sender, ConnectionChangedEventArgs e)
    {
      // The status object only exists after Connect has run, so an early event is ignored instead
      // of throwing.
      if (m_lpmProtocolMediator.LpmProtocolStatus == null)
      {
        return;
      }

      // ConnectedUri becomes null whenever the result reports no connected server URI.
      m_lpmProtocolMediator.LpmProtocolStatus.ConnectedUri = e.ConnectionResult.TryGetConnectedServerUri(out Uri uri) ? uri : null;
      m_lpmProtocolMediator.LpmProtocolStatus.IsConnected = e.ConnectionResult.Connected;
    }

    /// <summary>
    /// OnDisconnect.
    /// </summary>
    private void OnDisconnect()
    {
      // Removing the saved settings means a later OnTriggerConnect finds no file and does not
      // reconnect. Clearing the in-memory copy makes IsConfigured false, so new plates are ignored
      // until Configure runs again.
      if (m_fileSystem.Exists(DefaultFilePath))
      {
        m_fileSystem.Delete(DefaultFilePath);
      }

      m_lpmProtocolSettings = null;
      Disconnect();
    }

    /// <summary>
    /// OnGpsCoordinatesChanged.
    /// </summary>
    /// <param name="sender">The sender<see cref="object"/>.</param>
    /// <param name="e">The e<see cref="GpsCoordinatesEventArgs"/>.</param>
    private void OnGpsCoordinatesChanged(object sender, GpsCoordinatesEventArgs e)
    {
      // No null check is needed here because Connect creates the status object before it
      // subscribes this handler.
      m_lpmProtocolMediator.LpmProtocolStatus.Coordinates = e.GpsInfo.Coordinates;

      // Keep the last good GPS position
      if (m_lpmProtocolMediator.PlateReader.CurrentGpsCoords == null)
      {
        // A position is recorded only while the reader itself has no fix; Point2d takes longitude
        // as X and latitude as Y, matching how OnBestPlateChanged reads it back.
        m_lastPosition = new Point2d(e.GpsInfo.Coordinates.Longitude, e.GpsInfo.Coordinates.Latitude);
      }
    }

    /// <summary>
    /// OnLpmClientConfigurationChanged.
    /// </summary>
    /// <param name="sender">The sender<see cref="object"/>.</param>
    /// <param name="e">The e<see cref="LpmClientConfigurationChangedEventArgs"/>.</param>
    private void OnLpmClientConfigurationChanged(object sender, LpmClientConfigurationChangedEventArgs e)
    {
      // Settings pushed by the server replace the local ones and are persisted, but the current
      // connection is not rebuilt.
      m_lpmProtocolSettings = e.LpmProtocolSettings;
      SaveSettings(m_lpmProtocolSettings);
    }

    /// <summary>
    /// OnServersInformationUpdated.
    /// </summary>
    /// <param name="sender">The sender<see cref="object"/>.</param>
    /// <param name="e">The e<see cref="ServersInformationEventArgs"/>.</param>
    private void OnServersInformationUpdated(object sender, ServersInformationEventArgs e)
    {
      // The status and the persisted settings both get the new server list, so the list survives a
      // reload through LoadSettings.
      m_lpmProtocolMediator.LpmProtocolStatus.ServerInformations = e.ServersInfo.Servers;
      m_lpmProtocolSettings.Servers = e.ServersInfo.Servers;

      SaveSettings(m_lpmProtocolSettings);
    }

    /// <summary>
    /// OnTriggerConnect.
    /// </summary>
    private void OnTriggerConnect()
    {
      // Runs on the thread pool. If the settings file is missing or cannot be deserialized, the
      // result is false and Connect is never called.
      Task.Run(() => (!LoadSettings()) ? Task.FromResult(false) : Connect());
    }

    /// <summary>
    /// OnTriggerRead.
    /// </summary>
    /// <param name="sender">The sender<see cref="object"/>.</param>
    /// <param name="e">The e<see cref="TriggerReadEventArgs"/>.</param>
    private void OnTriggerRead(object sender, TriggerReadEventArgs e)
    {
      // Passes the requested device name to the mediator, which performs the read.
      m_lpmProtocolMediator.TriggerReadRequestReceived(e.DeviceName);
    }

    /// <summary>
    /// OnForceSynchronizeTime.
    /// </summary>
    private void OnForceSynchronizeTime() { ForceTimeSynchronization().Wait(); }

    /// <summary>
    /// OnWatchItemsChanged.
    /// </summary>
    /// <param name="sender">The sender<see cref="object"/>.</param>
    /// <param name="e">The e<see cref="WatchItemsEventArgs"/>.</param>
    private void OnWatchItemsChanged(object sender, WatchItemsEventArgs e)
    {
      // ConvertToReadInfo reads these flags. Both start false, so reads carry empty images until
      // the server sends watch items.
      m_transmitContextImages = e.WatchItemsInfo.TransmitContextImages;
      m_transmitLprImages = e.WatchItemsInfo.TransmitLprImages;
    }

    #endregion Private methods

    #region Public Methods

    /// <summary>
    /// Configure.
    /// </summary>
    /// <param name="lpmProtocolSettings">The lpmProtocolSettings<see cref="LpmProtocolSettings"/>.</param>
    public void Configure(LpmProtocolSettings lpmProtocolSettings)
    {
      // Settings must be assigned before Connect, because Connect throws when they are null.
      m_lpmProtocolSettings = lpmProtocolSettings;
      // If Connect throws (e.g. no active certificate), the exception escapes before ContinueWith
      // is attached and nothing below runs. If Connect returns true or false, the continuation
      // always runs.
      Task.Run(() => Connect().ContinueWith(t =>
      {
        // Persisting here lets OnTriggerConnect restore the same configuration later.
        SaveSettings(lpmProtocolSettings);

        // Disable in case of new configuration (Let LPM handle that by itself!)
        m_lpmProtocolMediator.DisableExtensions();
        m_lpmProtocolMediator.SwitchTimeSynchronization();
      }));
    }

    /// <summary>
    /// Connect.
    /// </summary>
    /// <returns>The <see cref="Task{Boolean}"/>.</returns>
    public Task<bool> Connect()
    {
      Log.LogInformation(LpmProtocolSourceName, "Beginning connection.");
      // Preconditions: settings from Configure or LoadSettings, and an active certificate from the
      // mediator; both throw synchronously rather than returning a false task.
      if (m_lpmProtocolSettings == null)
      {
        throw new InvalidOperationException("The instance must be configured first.");
      }

      if (ClientCertificate == null)
      {
        throw new InvalidOperationException("The client certificate must be applied first.");
      }

      if (m_lpmProtocolMediator.LpmProtocolStatus == null)
      {
        // The status object is created lazily on the first connection and reused on later ones.
        m_lpmProtocolMediator.LpmProtocolStatus = new LpmProtocolStatus();
      }

      m_lpmProtocolMediator.LpmProtocolStatus.ServerInformations = m_lpmProtocolSettings.Servers;

      try
      {
        Log.LogInformation(LpmProtocolSourceName, "Disconnecting Unit.");
        // Tears down any previous client and its upload thread first; otherwise the old handlers
        // and thread would stay alive beside the new ones.
        Disconnect();
        var loggerFactory = new LoggerFactory();

        // The client factory's logger is initialized before the client is created, using the same
        // logger factory passed to CreateSecurityCenterClient.
        SecurityCenterClientFactory.InitializeLogger(loggerFactory);
        var unitConfiguration = new LpmClientConfiguration(
          m_lpmProtocolSettings.Servers,
          m_lpmProtocolSettings.PSK,
          m_lpmProtocolSettings.UnitId,
          m_lpmProtocolMediator.SerialNumber);

        SecurityCenterClient = SecurityCenterClientFactory.CreateSecurityCenterClient(
          unitConfiguration, ClientCertificate, loggerFactory);

        // Handlers are attached before Connect so no early event is missed; Disconnect detaches
        // exactly these seven.
        SecurityCenterClient.ConnectionChanged += OnConnectionChanged;
        SecurityCenterClient.GpsCoordinatesChanged += OnGpsCoordinatesChanged;
        SecurityCenterClient.ServersInformationUpdated += OnServersInformationUpdated;
        SecurityCenterClient.ClockUpdateScheduled += OnClockUpdateScheduled;
        SecurityCenterClient.LpmClientConfigurationChanged += OnLpmClientConfigurationChanged;
        SecurityCenterClient.WatchItemsChanged += OnWatchItemsChanged;
        SecurityCenterClient.TriggerRead += OnTriggerRead;

        // Disconnect left this true, and the new thread would quit on its first loop check without
        // this reset.
        m_clientDisposed = false;

        Log.LogInformation(LpmProtocolSourceName, "Beginning Security Center Client connection.");

        // The extended info sent to the server is this object's JSON text with fixed placeholder
        // values.
        dynamic windowsOs = new JObject();
        windowsOs.Add("WindowsOs", "Default Windows Os Version.");
        windowsOs.Add("ImageVersion", "Default Image Version");

        var unitInformation = new UnitInformation
        {
          ContextCameraNames = m_lpmProtocolMediator.PlateReader.GetContextCameraNames(),
          ExtendedInfo = windowsOs.ToString(),
          FirmwareVersion = m_lpmProtocolMediator.PlateReader.GetComponentFirmwareVersions().First(x => x.ComponentType.Equals("Hal_Hal_FirmVersion")).Version,
          LprCameraNames = new List<string> { m_lpmProtocolMediator.PlateReader.GetLprCameraNameFromId(1) },
          MacAddress = Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Networking.Network.GetMacAddress(),
          MachineName = Environment.MachineName,
          Manufacturer = "Lantedor",
          Model = m_hardwareConfiguration.HardwareName,
          SerialNumber = m_lpmProtocolMediator.SerialNumber,
          SoftwareVersion = ResourcesController.GetAssemblyFileVersion()
        };

        SecurityCenterClient.Connect(unitInformation);

        // Each Connect starts a new background thread, so it never keeps the process alive on
        // exit.
        m_pendingPlatesProcessingThread = new Thread(PlatesProcessingThread) { Name = "LpmProtocol", IsBackground = true };
        m_pendingPlatesProcessingThread.Start();
      }
      catch (Exception ex)
      {
        // Any failure during setup is logged and reported as false rather than thrown. The
        // returned task is always already completed.
        Log.LogError(LpmProtocolSourceName, $"The following error occured during connection: {ex}.", ex);
        return Task.FromResult(false);
      }

      return Task.FromResult(true);
    }

    /// <summary>
    /// Disconnect.
    /// </summary>
    public void Disconnect()
    {
      // Does nothing when no client has ever been created.
      if (SecurityCenterClient == null)
      {
        return;
      }

      if (m_pendingPlatesProcessingThread != null)
      {
        // Setting the flag before signalling lets the thread see it as soon as it wakes from
        // WaitOne. Join gives it up to 5 s to leave, during which its finally block saves the
        // in-flight and queued plates.
        m_clientDisposed = true;
        m_plateAvailableEvent.Set();
        m_pendingPlatesProcessingThread.Join(5000);
      }

      // Detaches every handler added in Connect before the client is disposed.
      SecurityCenterClient.ConnectionChanged -= OnConnectionChanged;
      SecurityCenterClient.GpsCoordinatesChanged -= OnGpsCoordinatesChanged;
      SecurityCenterClient.TriggerRead -= OnTriggerRead;
      SecurityCenterClient.ClockUpdateScheduled -= OnClockUpdateScheduled;
      SecurityCenterClient.ServersInformationUpdated -= OnServersInformationUpdated;
      SecurityCenterClient.LpmClientConfigurationChanged -= OnLpmClientConfigurationChanged;
      SecurityCenterClient.WatchItemsChanged -= OnWatchItemsChanged;
      SecurityCenterClient.Dispose();

      // Set again here so the flag is true even when no upload thread was running.
      m_clientDisposed = true;
    }

    /// <summary>
    /// ForceTimeSynchronization.
    /// </summary>
    /// <returns>The <see cref="Task"/>.</returns>
    public Task ForceTimeSynchronization()
    {
      // Synchronizes only while a client exists and reports itself connected; otherwise it returns
      // a completed task. OnForceSynchronizeTime blocks on this task.
      return SecurityCenterClient != null && SecurityCenterClient.IsConnected ? SecurityCenterClient.SynchronizeDateTimeAsync() : Task.CompletedTask;
    }

    /// <summary>
    /// Dispose.
    /// </summary>
    public void Dispose()
    {
      // Setting m_disposed first makes both the thread loop and Upload exit. The thread's finally
      // block then skips store-and-forward, so in-flight and queued plates are not saved on this
      // path.
      m_disposed = true;

      if (m_pendingPlatesProcessingThread != null)
      {
        m_plateAvailableEvent.Set();
        m_pendingPlatesProcessingThread.Join(5000);
      }

      // Disposes the client only if Connect ever created one.
      SecurityCenterClient?.Dispose();
    }

    /// <summary>
    /// Gets the ClientCertificate.
    /// </summary>
    public X509Certificate2 ClientCertificate => m_lpmProtocolMediator.ActiveCertificate;

    /// <summary>
    /// Gets a value indicating whether IsConfigured.
    /// </summary>
    public bool IsConfigured => m_lpmProtocolSettings != null;

    /// <summary>
    /// Gets or sets the SecurityCenterClient.
    /// </summary>
    public ISecurityCenterClient SecurityCenterClient { get; set; }

    #endregion Public Methods

    /// <summary>
    /// The ConvertToReadInfo.
    /// </summary>
    /// <param name="licensePlate">The licensePlate<see cref="IStorageLicensePlate"/>.</param>
    /// <param name="serialNumber">The serialNumber<see cref="string"/>.</param>
    /// <returns>The <see cref="ReadInfo"/>.</returns>
    private ReadInfo ConvertToReadInfo(IStorageLicensePlate licensePlate, string serialNumber)
    {
      // Custom fields become XML, using an empty dictionary when there are none. State is the
      // "State Name" field's value or an empty string. Images are sent only when the matching
      // watch-item flag is on, otherwise as a zero-length array. A missing context image yields
      // null data, while the plate image is read directly.
      return new ReadInfo
      {
        AnalyticsInformation = XElementHelper.ConvertDictionaryToXml(licensePlate.CustomFieldsDictionary ?? new Dictionary<string, CustomField>()),
        DeviceName = licensePlate.LprCameraName,
        ReadId = licensePlate.Guid,
        PlateNumber = licensePlate.LprRead,
        State = licensePlate.CustomFieldsDictionary != null && licensePlate.CustomFieldsDictionary.ContainsKey("State Name") ? licensePlate.CustomFieldsDictionary["State Name"].Value : string.Empty,
        TimeStampUtc = licensePlate.TimeStamp.ToUniversalTime(),
        ContextImage = m_transmitContextImages ? licensePlate.ContextImage?.Data : m_emptyImage,
        LprImage = m_transmitLprImages ? licensePlate.PlateImage.Data : m_emptyImage,
        Latitude = licensePlate.LatitudeY,
        Longitude = licensePlate.LongitudeX,
        SerialNumber = serialNumber,
        HasValidWatermark = true
      };
    }

    /// <summary>
    /// GetNextPlate.
    /// </summary>
    /// <returns>The <see cref="IStorageLicensePlate"/>.</returns>
    private IStorageLicensePlate GetNextPlate()
    {
      // Refills only when the queue is empty and API storage is enabled, reading at most ListSize
      // (10) stored plates at once.
      lock (m_pendingPlates)
      {
        if (m_pendingPlates.Count == 0 && m_lpmProtocolMediator.UseApiStorage)
        {
          var platesFromStoreForward = m_storeForwardManager.ReadXStoredPlates(ListSize);
          // When no store and forward, plates will never received
          foreach (var plate in platesFromStoreForward)
          {
            m_pendingPlates.Enqueue(plate); // Refresh the queue
          }
        }

        // Returns null when nothing is available in memory or storage, which makes the thread wait
        // on the event.
        return m_pendingPlates.Count > 0 ? m_pendingPlates.Dequeue() : null;
      }
    }

    /// <summary>
    /// LoadSettings.
    /// </summary>
    /// <returns>The <see cref="bool"/>.</returns>
    private bool LoadSettings()
    {
      // A missing file reports false, so OnTriggerConnect skips Connect.
      if (!m_fileSystem.Exists(DefaultFilePath))
      {
        return false;
      }

      var savedSettings = m_fileSystem.ReadAllText(DefaultFilePath);

      try
      {
        m_lpmProtocolSettings = JsonConvert.DeserializeObject<LpmProtocolSettings>(savedSettings);
      }
      catch (JsonException ex)
      {
        // Only JSON errors are caught here; failures reading the file propagate to the caller.
        Log.LogError(LpmProtocolSourceName, "Cannot deserialize configuration.", ex);
        return false;
      }

      return true;
    }

    /// <summary>
    /// PlatesProcessingThread.
    /// </summary>
    private void PlatesProcessingThread()
    {
      try
      {
        // Each pass checks both shutdown flags: m_disposed from Dispose, and m_clientDisposed from
        // Disconnect.
        while (!m_disposed)
        {
          if (m_clientDisposed)
          {
            Log.LogWarning(LpmProtocolSourceName, "Stoppped trying to upload reads because SecurityCenterClient had been disposed.");
            break;
          }

          // The plate is kept in a field rather than a local so the catch message and the finally
          // block can reach it.
          m_currentPlate = GetNextPlate();
          if (m_currentPlate != null)
          {
            Log.LogInformation(LpmProtocolSourceName, $"NewPlate: {m_currentPlate.LprRead} Id: {m_currentPlate.Guid}. (IsConnected = {(SecurityCenterClient?.IsConnected)}");

            var uploadTask = Upload(m_currentPlate);
            // Blocks this thread until Upload ends, which happens only on success or when a
            // shutdown flag is set.
            uploadTask.Wait();

            // On false the plate is left in m_currentPlate for the finally block to persist.
            if (uploadTask.Result)
            {
              m_currentPlate.Dispose();
              m_currentPlate = null;
            }
          }
          else
          {
            // Wakes on the next Set or after 5 s, which also re-polls store-and-forward for stored
            // plates.
            m_plateAvailableEvent.WaitOne(5000);
          }
        }
      }
      catch (ThreadAbortException)
      {
        Log.LogInformation(LpmProtocolSourceName, "The main thread of LPM Protocol Manager was aborted.");
      }
      catch (Exception ex)
      {
        // An unexpected exception ends the thread; a new one starts only on the next Connect.
        Log.LogWarning(LpmProtocolSourceName, $"The main thread of LPM Protocol Manager just expectedly died. CurrentPlate was: {m_currentPlate?.LprRead} and Id: {m_currentPlate?.Guid}.", ex);
      }
      finally
      {
        // Runs after Disconnect or a crash, not after Dispose. SavePlateInStoreForward skips
        // plates already marked FromStoreForward, so a plate stored during a failed Upload is not
        // written twice.
        if (!m_disposed)
        {
          SavePlateInStoreForward(m_currentPlate);
          m_currentPlate = null;

          SavePendingPlatesInStoreForward();
        }
      }
    }

    /// <summary>
    /// SavePendingPlatesInStoreForward.
    /// </summary>
    private void SavePendingPlatesInStoreForward()
    {
      // Without API storage there is nowhere to persist, so queued plates are left as they are.
      if (!m_lpmProtocolMediator.UseApiStorage) { return; }

      lock (m_pendingPlates)
      {
        foreach (var plate in m_pendingPlates)
        {
          SavePlateInStoreForward(plate);
        }
      }
    }

    /// <summary>
    /// SavePlateInStoreForward.
    /// </summary>
    /// <param name="plate">The plate<see cref="IStorageLicensePlate"/>.</param>
    private void SavePlateInStoreForward(IStorageLicensePlate plate)
    {
      // Skips null plates and plates already stored. Marking the flag before StorePlate makes any
      // later call for the same plate return early.
      if (!m_lpmProtocolMediator.UseApiStorage || plate == null || plate.FromStoreForward)
      {
        return;
      }

      plate.FromStoreForward = true;
      m_storeForwardManager.StorePlate(plate);
    }

    /// <summary>
    /// SaveSettings.
    /// </summary>
    /// <param name="newSettings">The newSettings<see cref="LpmProtocolSettings"/>.</param>
    private void SaveSettings(LpmProtocolSettings newSettings)
    {
      // The whole file is overwritten with the current settings each time.
      var serializedSettings = JsonConvert.SerializeObject(newSettings);
      m_fileSystem.WriteAllText(DefaultFilePath, serializedSettings);
    }

    /// <summary>
    /// UpdateCertificateThumbprint.
    /// </summary>
    /// <param name="sender">The sender<see cref="object"/>.</param>
    /// <param name="certificateThumbprint">The certificateThumbprint<see cref="ThumbprintUpdateEventArgs"/>.</param>
    private async void UpdateCertificateThumbprint(object sender, ThumbprintUpdateEventArgs certificateThumbprint)
    {
      // No client means no session exists to notify.
      if (SecurityCenterClient == null)
      {
        return;
      }

      var thumbprintInfo = new CertificateThumbprintInfo()
      {
        CertificateThumbprint = certificateThumbprint.Thumbprint
      };

      try
      {
        // The returned flag is not used. Because the method is async void, only errors caught here
        // are logged; the event raiser never sees them.
        var updated = await SecurityCenterClient.UpdateClientCertificateThumbprintAsync(thumbprintInfo);
      }
      catch (Exception ex)
      {
        Log.LogError(LpmProtocolSourceName, $"The following error occured during CertificateThumbprint update: {ex}.", ex);
      }
    }

    /// <summary>
    /// Upload.
    /// </summary>
    /// <param name="plate">The plate<see cref="IStorageLicensePlate"/>.</param>
    /// <returns>The <see cref="Task{Boolean}"/>.</returns>
    private async Task<bool> Upload(IStorageLicensePlate plate)
    {
      var success = false;
      // The read is built once, so the watch-item image flags are fixed at their values when the
      // first attempt starts.
      var uploadPlate = ConvertToReadInfo(plate, m_lpmProtocolMediator.SerialNumber);

      var errorReported = false;
      // Retries indefinitely until a send succeeds or Dispose or Disconnect sets a flag.
      while (!m_disposed && !m_clientDisposed)
      {
        // An exception thrown by SendReadAsync is not caught here; it reaches the thread's catch
        // through Wait, and the finally block saves the plate.
        var uploadSucceeded = await SecurityCenterClient.SendReadAsync(uploadPlate);
        if (uploadSucceeded)
        {
          if (m_lpmProtocolMediator.UseApiStorage && plate.FromStoreForward)
          {
            // FromStoreForward is true both for plates read from storage and for plates stored
            // after a failed attempt below, so either kind is removed from storage once delivered.
            m_storeForwardManager.DeletePlateById(plate.Guid);
          }

          success = true;
          break;
        }

        // Only the first failure logs and stores a copy, so a plate still in retry is kept in
        // storage if the unit restarts.
        if (!errorReported)
        {
          Log.LogWarning(LpmProtocolSourceName, "SecurityCenterClient failed to send read");
          Log.LogWarning(LpmProtocolSourceName, $"Will try to upload the plate '{plate.LprRead}' every 30 seconds. No more errors will be reported for this plate.");
          errorReported = true;

          SavePlateInStoreForward(plate);
        }

        // Waits 30 one-second steps and checks the flags at each step, so a Disconnect during the
        // wait ends the loop within about a second instead of 30.
        for (var i = 0; i < 30 && !m_disposed && !m_clientDisposed; i++)
        {
          await Task.Delay(1000);
        }
      }

      if (errorReported && !m_disposed)
      {
        Log.LogInformation(LpmProtocolSourceName, $"Plate {plate.LprRead} Id {plate.Guid} uploaded!");
      }

      // False means the loop stopped for shutdown before any send succeeded.
      return success;
    }
  }
}
