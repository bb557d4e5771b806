/*
 * Uploads each best license plate from the plate reader manager to a configured HTTP server as a
 * JSON or XML POST, and keeps plates in a local store-and-forward database while that server
 * cannot be reached. Open reads the settings, subscribes OnBestPlateChanged and starts a
 * background worker. The event handler puts plates in an in-memory queue of at most ten or in the
 * store, and the worker takes them through GetNextPlate, hashes the read if privacy is on, and
 * calls Upload, which retries every 30 seconds. The queue, guarded by a lock on itself, and the
 * m_connectedToHttp flag are shared by the event handler and the worker. SimulateUpload is a
 * separate static test POST that uses a fake plate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Extensions.Common;
using Lantedor.LicensePlateManagement.Sharp.Common;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using QualaZo.Common.Utilities.Geometry;
using Newtonsoft.Json;
using ILicensePlate = Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface.ILicensePlate;
using IStorageLicensePlate = Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface.IStorageLicensePlate;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.Http
{
    /// <summary>
    /// Open creates the worker thread and subscribes the handler; Dispose or Close undoes both.
    /// </summary>
    public class PlateReaderHttpExtension : IPlateReaderExtension
    {
        private const string DetailConnectionState = "Connection State";
        private const string DetailNumberOfDatabaseRecords = "Number of records in database";
        private const string DetailServerNameKey = "Server Name";
        /// <summary>
        /// Caps the in-memory queue and also sets how many plates GetNextPlate reads from the store
        /// in one batch.
        /// </summary>
        private const int ListSize = 10;
        private const string SourceName = "Http Extension";
        private const string SourceNameVerbose = "Http Extension (Verbose)";
        /// <summary>
        /// Server Name is filled by Open; the other two entries are rewritten each time Details is
        /// read.
        /// </summary>
        private readonly Dictionary<string, string> m_details =
            new Dictionary<string, string>{
                {DetailServerNameKey, ""},
                {DetailNumberOfDatabaseRecords, ""},
                {DetailConnectionState, ""} };
        public Dictionary<string,string> Details{
            // Recomputed on every read, so each access queries the store-forward manager for its
            // current record count.
            get { m_details[DetailConnectionState] = m_connectedToHttp ? "Connected" : "Not Connected";
                m_details[DetailNumberOfDatabaseRecords] = m_storeForwardManager.NumberOfStoredPlates().ToString(CultureInfo.InstalledUICulture);
                return m_details; }
        }
        /// <summary>
        /// Producer is the event handler and consumer is the worker; every access locks on this
        /// queue object.
        /// </summary>
        private readonly Queue<IStorageLicensePlate> m_pendingPlates =
            new Queue<IStorageLicensePlate>();
        /// <summary>
        /// Auto-reset, so each Set releases one WaitOne in the worker and then the event resets.
        /// </summary>
        private readonly AutoResetEvent m_plateAvailableEvent = new AutoResetEvent(false);
        /// <summary>
        /// Starts true so the first plates go to memory. Upload sets it false on its first failed
        /// POST for a plate and true again on success.
        /// </summary>
        private bool m_connectedToHttp = true;
        /// <summary>
        /// Kept in a field rather than a local so the worker's finally block can still store the
        /// plate if an exception ends the loop.
        /// </summary>
        private IStorageLicensePlate m_currentPlate;
        /// <summary>
        /// Checked by the worker loop, the retry loop and the one-second delay loop in Upload, so
        /// setting it stops all three.
        /// </summary>
        private bool m_disposed;
        /// <summary>
        /// Bit flags that Open builds from the upload settings; they decide which images are copied
        /// into new plates and sent.
        /// </summary>
        private Common.Images m_images;
        private Thread m_pendingPlatesProcessingThread;
        private readonly IPlateReaderManager m_plateReaderManager;
        public Point2d Coords { get; }

        public bool HasUpdaterServiceClient { get { return false; } }
        private HttpExtensionSettings m_settings;
        public bool IsConnectedToGateway { get { return m_connectedToHttp; } }
        public string GatewayConnection { get { return (m_settings != null ? m_settings.Server : string.Empty); } }

        private readonly IHashing m_hash;
        /// <summary>
        /// Replaces LprRead on the plate object itself with a salted hash. The worker calls it
        /// before Upload, so the POST body and anything stored afterwards carry the hash.
        /// </summary>
        public void HashIfNeeded(IStorageLicensePlate plate)
        {
            // Needs m_settings, set by Open or SetSettings, or this throws.
            if (m_settings.UsePlateNumberPrivacy)
            {
                plate.LprRead = m_hash.ComputeSHAHash(plate.LprRead, m_settings.Salt);
            }
        }
        private readonly IStoreForwardManager m_storeForwardManager;

        public string Name { get { return SharpExtensions.HttpExtension.Name; } }

        public string Version { get { return SharpExtensions.HttpExtension.Version; } }

        /// <summary>
        /// Only stores the dependencies; nothing is subscribed or started until Open.
        /// </summary>
        public PlateReaderHttpExtension(
            IStoreForwardManager storeForwardManager, IHashing hash,
            IPlateReaderManager plateReaderManager)
        {
            Log.RegisterSourceIfNecessary(SourceNameVerbose, false);
            m_storeForwardManager = storeForwardManager;
            m_hash = hash;
            m_plateReaderManager = plateReaderManager;
        }

        public void Dispose()
        {
            // Makes Dispose idempotent, so Close followed by Dispose is harmless.
            if (m_disposed)
            {
                return;
            }
            m_disposed = true;
            if (m_plateReaderManager != null)
            {
                m_plateReaderManager.AsyncBestPlateChanged -= OnBestPlateChanged;
            }
            // ServicePointManager is static, so this resets the validation callback for the whole
            // process, not just this extension.
            ServicePointManager.ServerCertificateValidationCallback = null;
            if (m_pendingPlatesProcessingThread != null)
            {
                // Wakes the worker from WaitOne so it sees m_disposed at once. Join then waits at
                // most 5000 ms, and Dispose carries on even if an upload is still awaiting.
                m_plateAvailableEvent.Set();
                m_pendingPlatesProcessingThread.Join(5000);
            }
            if (m_plateAvailableEvent != null)
            {
                m_plateAvailableEvent.Close();
            }
        }

        /// <summary>
        /// Runs for each best plate the manager raises. It compresses both images to PNG, builds a
        /// storage plate with the current GPS location, and routes it.
        /// </summary>
        private void OnBestPlateChanged(ILicensePlate bestPlate)
        {
            Log.LogInformation(SourceNameVerbose, "PlateReader.Extensions.Http.Server Receive Plate : " + bestPlate.Read);

            if (!bestPlate.LprSubImage.IsCompressed)
            {
                bestPlate.LprSubImage.Compress(RawImage.CompressedImageFormatType.PNG);
            }

            if (!bestPlate.ContextImage.IsCompressed)
            {
                bestPlate.ContextImage.Compress(RawImage.CompressedImageFormatType.PNG);
            }

            // Okay since sometimes we don't have gps info...
            var gpsCoords = m_plateReaderManager.PlateReader.CurrentGpsCoords?.Location ?? new Point2d();
            // The two flag tests decide whether the context and LPR images are kept in the stored
            // plate.
            var newPlate = new StorageLicensePlate(bestPlate, gpsCoords, ((m_images & Common.Images.Context) != 0), ((m_images & Common.Images.Lpr) != 0));

            lock (m_pendingPlates)
            {
                // Memory is used only while connected and under ListSize. For example, with 10
                // plates already queued the 11th goes to the store, and if store-and-forward is
                // off SavePlateInStoreForward returns and the plate is dropped.
                if (m_connectedToHttp && m_pendingPlates.Count < ListSize)
                {
                    m_pendingPlates.Enqueue(newPlate);
                    m_plateAvailableEvent.Set();
                }
                else
                {
                    SavePlateInStoreForward(newPlate);
                    // The worker is signalled in this branch too, so it can go back to
                    // GetNextPlate.
                    m_plateAvailableEvent.Set();
                }
            }
        }

        /// <summary>
        /// This method pings the designated gateway and tells if it is available for communication
        /// </summary>
        /// <param name="settings">The settings info to get the gateway address</param>
        /// <param name="client"> The client to use to try the upload. If this param is null, it will create one internally</param>
        /// <returns>HttpResponseMessage that contains the result of the simulated upload</returns>
        public static async Task<HttpResponseMessage> SimulateUpload(HttpExtensionSettings settings, HttpClient client = null)
        {
            HttpResponseMessage response;
            // A fixed fake plate with a new Guid and the current UTC time, serialized exactly as a
            // real upload would be.
            var fakePlate = new Plate
            {
                ContextCameraName = HardwareConfiguration.CameraContextName1,
                Id = Guid.NewGuid(),
                Latitude = 45.4788645,
                Longitude = -73.7633565,
                LprCameraName = HardwareConfiguration.CameraLprName1,
                PlateAnalytics = new List<PlateAnalytics>
                {
                    new PlateAnalytics
                    {
                        Key = "Context",
                        Score = 1,
                        Value = "Quebec"
                    },
                    new PlateAnalytics
                    {
                        Key = "State Name",
                        Score = 0.99f,
                        Value = "QC"
                    },
                    new PlateAnalytics
                    {
                        Key = "Confidence Score",
                        Score = 1,
                        Value = "85"
                    }
                },
                PlateRead = "ABC123",
                SourceUrl = Environment.MachineName,
                TimeStamp = DateTime.UtcNow
            };

            Log.LogInformation(SourceName, $"Sending a test plate (ABC123) to the server '{settings.Server}'.");
            using (var handler = new HttpClientHandler())
            {
                if (settings.IgnoreCertificateError)
                {
                    // When enabled, the handler accepts the server certificate whatever its
                    // validation errors.
                    handler.ServerCertificateCustomValidationCallback = TrustAllCertificatesCallback;
                }
                // If a client is passed in, the local handler is not used, and the using block
                // still disposes the caller's client.
                using (var httpClient = client ?? new HttpClient(handler))
                {

                    // Setting Basic Authentication
                    SetBasicAuthentication(httpClient, settings.Username, settings.Password);
                    // IsJson picks the body format, which must match what Upload sends.
                    var content = settings.IsJson() ? SerializeToJson(fakePlate) : SerializeToXml(fakePlate);

                    try
                    {
                        response = await httpClient.PostAsync(settings.Server, content);
                        Log.LogWarning(SourceName, $"{response.StatusCode} - The test plate {(response.IsSuccessStatusCode ? "passed" : "failed")}.");
                    }
                    catch (TaskCanceledException ex)
                    {
                        // ReasonPhrase cannot hold a newline, so only the first line is kept:
                        // "Timed out\r\nmore" becomes "Timed out". If no newline is found, or it
                        // is at index 0, the whole message is used.
                        var indexEndLine = (ex.Message.IndexOf(Environment.NewLine, StringComparison.Ordinal) > 0 ? ex.Message.IndexOf(Environment.NewLine, StringComparison.Ordinal) : ex.Message.Length);
                        // A cancellation, which includes an HttpClient timeout, is reported as 408
                        // RequestTimeout instead of being thrown.
                        response = new HttpResponseMessage
                        {
                            StatusCode = HttpStatusCode.RequestTimeout,
                            ReasonPhrase = ex.Message.Substring(0, indexEndLine)
                        };
                        Log.LogWarning(SourceName, $"{response.StatusCode} - The test plate failed.", ex);
                    }
                    catch (HttpRequestException ex)
                    {
                        // The API does not give some info to find the error, not even an error code...
                        // The ReasonPhrase cannot contain a '\n', so truncate if need by
                        var indexEndLine = (ex.Message.IndexOf(Environment.NewLine, StringComparison.Ordinal) > 0 ? ex.Message.IndexOf(Environment.NewLine, StringComparison.Ordinal) : ex.Message.Length);
                        // A connection or request failure becomes 502 BadGateway. Other exception
                        // types are not caught and reach the caller.
                        response = new HttpResponseMessage
                        {
                            StatusCode = HttpStatusCode.BadGateway,
                            ReasonPhrase = ex.Message.Substring(0, indexEndLine),
                        };
                        Log.LogWarning(SourceName, $"{response.StatusCode} - The test plate failed.", ex);
                    }
                }
            }

            return response;
        }

        public void Close()
        {
            // Close and Dispose are interchangeable.
            Dispose();
        }

        public void Open(string xmlExtensionSettings, bool acceptReboot)
        {
            // Empty or unparseable settings leave the extension inactive: nothing is subscribed
            // and no thread starts.
            if (string.IsNullOrEmpty(xmlExtensionSettings))
            {
                return;
            }

            m_settings = HttpExtensionSettings.Deserialize(xmlExtensionSettings);
            if (m_settings == null) { return; }

            if (string.IsNullOrEmpty(m_settings.Server))
            {
                Log.LogError(SourceName, "PlateReader.Extensions.Http.Server not defined...", null);
                return;
            }
            m_details[DetailServerNameKey] = m_settings.Server;
            // With store-and-forward off, the local database is cleared on every Open.
            if (!m_settings.UseStoreAndForward)
            {
                //we should delete the local DB because user doesn't want store and forward
                m_storeForwardManager.Clean();
            }

            // Flags are only OR-ed in, never cleared, so a later Open cannot turn image upload
            // off.
            if (m_settings.UploadLprImages)
            {
                m_images |= Common.Images.Lpr;
            }

            if (m_settings.UploadContextImages)
            {
                m_images |= Common.Images.Context;
            }

            // Subscribing before the thread starts is fine: plates that arrive first are queued
            // and the event stays set until the worker waits on it.
            m_plateReaderManager.AsyncBestPlateChanged += OnBestPlateChanged;
            // A background thread, so it does not keep the process alive at shutdown.
            m_pendingPlatesProcessingThread = new Thread(PlatesProcessingThread)
                                              {Name = "PlateReaderHTTPExtension", IsBackground = true};
            m_pendingPlatesProcessingThread.Start();
        }

        public void SetSettings(HttpExtensionSettings settings)
        {
            // Only replaces the settings. Nothing is subscribed and no thread is started, which is
            // enough for HashIfNeeded and Upload.
            m_settings = settings;
        }

        private static StringContent SerializeToJson(Plate plate)
        {
            var data = JsonConvert.SerializeObject(plate);
            return new StringContent(data, Encoding.UTF8, "application/json");
        }

        private static StringContent SerializeToXml(Plate plate)
        {
            // Omitting the declaration and passing an empty namespace set below make the body a
            // bare root element without xsi and xsd attributes.
            var xmlSettings = new XmlWriterSettings
            {
                OmitXmlDeclaration = true
            };

            var xmlns = new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty });

            using (var serializedDataStream = new StringWriter())
            {
                using (var xmlWriter = XmlWriter.Create(serializedDataStream, xmlSettings))
                {
                    var serializer = new XmlSerializer(plate.GetType());
                    serializer.Serialize(xmlWriter, plate, xmlns);
                    return new StringContent(
                        serializedDataStream.ToString(),
                        Encoding.UTF8,
                        "application/xml");
                }
            }
        }

        /// <summary>
        /// Set up the Http client with a basic authentication
        /// </summary>
        /// <param name="client">Current (already instantiated) client</param>
        /// <param name="username">User name used for setting basic authentication</param>
        /// <param name="password">Password used for setting basic authentication</param>
        private static void SetBasicAuthentication(HttpClient client, string username, string password)
        {
            // No Authorization header is set when the username is empty; an empty password is
            // still sent.
            if (string.IsNullOrEmpty(username)) { return; }

            // Builds "user:pw" and base64-encodes it, giving "Basic dXNlcjpwdw==". ASCII encoding
            // turns non-ASCII characters into '?'.
            var plainTextBytes = Encoding.ASCII.GetBytes(username + ":" + password);
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(plainTextBytes));
        }

        /// <summary>
        /// Callback for the HTTP client to accept all certificate validations request
        /// </summary>
        /// <param name="sender">Not used</param>
        /// <param name="certificate">Not used</param>
        /// <param name="chain">Not used</param>
        /// <param name="sslPolicyErrors">Not used</param>
        /// <returns>Return always true</returns>
        private static bool TrustAllCertificatesCallback(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors) {
            // Returns true for any certificate, chain or policy error.
            return true;
        }

        private Plate ConvertMiniToPlate(IStorageLicensePlate miniPlate)
        {
            // A null input gives an empty Plate instead of throwing.
            if (miniPlate == null)
            {
                return new Plate();
            }

            // Custom fields become PlateAnalytics entries, and a null dictionary becomes an empty
            // list. The context image is included only when its flag is set and the image exists.
            var bigPlate = new Plate {
                ContextCameraName = miniPlate.ContextCameraName,
                ContextImage = ((m_images & Common.Images.Context) != 0 && miniPlate.ContextImage != null ? miniPlate.ContextImage.Data : null),
                Id = miniPlate.Guid,
                Latitude = miniPlate.LatitudeY,
                Longitude = miniPlate.LongitudeX,
                LprCameraName = miniPlate.LprCameraName,
                PlateAnalytics = miniPlate.CustomFieldsDictionary == null ? new List<PlateAnalytics>() : miniPlate.CustomFieldsDictionary.Select(a => new PlateAnalytics { Key = a.Key, Score = a.Value.Score, Value = a.Value.Value }).ToList(),
                PlateRead = miniPlate.LprRead,
                SourceUrl = miniPlate.SourceUrl,
                TimeStamp = miniPlate.TimeStamp
            };

            // The LPR image is compressed to PNG here if needed, because plates read back from the
            // store may not have gone through OnBestPlateChanged.
            if ((m_images & Common.Images.Lpr) != 0 && miniPlate.PlateImage != null)
            {
                if (!miniPlate.PlateImage.IsCompressed)
                {
                    miniPlate.PlateImage.Compress(RawImage.CompressedImageFormatType.PNG);
                }
                bigPlate.PlateImage = miniPlate.PlateImage.Data;
            }
            else
            {
                bigPlate.PlateImage = null;
            }

            return bigPlate;
        }

        private IStorageLicensePlate GetNextPlate()
        {
            lock (m_pendingPlates)
            {
                // The store is read only when memory is empty and the last upload succeeded, so
                // while disconnected the worker drains only the memory queue.
                if (m_pendingPlates.Count == 0 && m_connectedToHttp)
                {
                    if (m_settings.UseStoreAndForward)
                    {
                        //there is no pending plate, fetch a batch of plates from database.
                        var plates = m_storeForwardManager.ReadXStoredPlates(ListSize);
                        foreach (var plate in plates)
                        {

                            m_pendingPlates.Enqueue(plate);
                        }
                    }
                }

                // Null tells the worker to wait on the event.
                return (m_pendingPlates.Count > 0 ? m_pendingPlates.Dequeue() : null);
            }
        }

        private void PlatesProcessingThread()
        {
            try
            {
                while (!m_disposed)
                {
                    m_currentPlate = GetNextPlate();
                    if (m_currentPlate != null)
                    {
                        Log.LogInformation(SourceNameVerbose, "NewPlate: '" + m_currentPlate.LprRead + "'. (IsConnected = " + m_connectedToHttp + ").");
                        HashIfNeeded(m_currentPlate);
                        // Upload retries until success or disposal. Wait therefore blocks this
                        // thread for as long as the server stays down, and new plates pile up
                        // through the handler in the meantime.
                        var task = Upload(m_currentPlate);

                        task.Wait();

                        var success = task.Result;

                        // Upload returns false only when its retry loop ended because of disposal.
                        if (success)
                        {
                            ((IDisposable)m_currentPlate).Dispose();
                            m_currentPlate = null;
                        }

                    }
                    else
                    {
                        // The 5 second timeout makes the loop recheck m_disposed and the store
                        // even when no plate arrives.
                        m_plateAvailableEvent.WaitOne(5000);
                    }
                }
            }
            catch (ThreadAbortException)
            {
                Log.LogInformation(SourceName, "The main thread of HTTP extension was aborted.");
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "The main thread of HTTP extension just expectedly died.", ex);
            }
            finally
            {
                // Runs only when an exception, not Dispose, ended the loop. The in-flight plate
                // and every queued plate are then saved.
                if (!m_disposed)
                {
                    // Save the current plate
                    SavePlateInStoreForward(m_currentPlate);
                    // Releasing the current plate
                    m_currentPlate = null;
                    // Save all pending plates
                    SavePendingPlatesInStoreForward();
                }
            }
        }

        /// <summary>
        /// Save all pending plate in the store and forward if it is enable.
        /// </summary>
        private void SavePendingPlatesInStoreForward()
        {
            if (!m_settings.UseStoreAndForward) { return; }

            lock (m_pendingPlates)
            {
                // Plates are stored but not dequeued, so the queue still holds them.
                foreach (var plate in m_pendingPlates)
                {
                    SavePlateInStoreForward(plate);
                }
            }
        }

        /// <summary>
        /// Save the plate in store and forward if the plate is a new one.
        /// </summary>
        /// <param name="plate">The plate to save</param>
        private void SavePlateInStoreForward(IStorageLicensePlate plate)
        {
            // Don't save the plate if we don't use store and forward.
            // Null means the user never succeed to send it and has never disposed it.
            // Plate from store and forward means it is still there in the store and forward already.
            if (!m_settings.UseStoreAndForward || plate == null || plate.FromStoreForward)
            {
                // Such plates are already in the store or must not be stored, so nothing is
                // written.
                return;
            }

            // Marking the plate first means a second call for the same object returns early, and
            // Upload knows to delete its record after a successful POST.
            plate.FromStoreForward = true;
            m_storeForwardManager.StorePlate(plate);
        }

        /// <summary>
        /// Returns true once a POST succeeds. Otherwise it keeps trying until m_disposed is set and
        /// then returns false.
        /// </summary>
        private async Task<bool> Upload(IStorageLicensePlate plate)
        {
            var success = false;
            var uploadPlate = ConvertMiniToPlate(plate);
            using (var handler = new HttpClientHandler())
            {
                if (m_settings.IgnoreCertificateError)
                {
                    handler.ServerCertificateCustomValidationCallback = TrustAllCertificatesCallback;
                }
                using (var httpClient = new HttpClient(handler))
                {

                    // Setting Basic Authentication
                    SetBasicAuthentication(httpClient, m_settings.Username, m_settings.Password);

                    // Limits the warnings and the store write to the first failure for this plate.
                    bool errorReported = false;
                    while (!m_disposed)
                    {
                        // A new StringContent is built for each attempt instead of reusing the
                        // previous one.
                        var content = m_settings.IsJson() ? SerializeToJson(uploadPlate) : SerializeToXml(uploadPlate);

                        try
                        {
                            var result = await httpClient.PostAsync(m_settings.Server, content).ConfigureAwait(false);
                            // Throws on any non-2xx status, so an HTTP error response is retried
                            // just like a network failure.
                            result.EnsureSuccessStatusCode();

                            // Removes the stored copy once the server has it, whether the copy
                            // came from the store or was written on an earlier failed attempt.
                            if (m_settings.UseStoreAndForward && plate.FromStoreForward)
                            {
                                m_storeForwardManager.DeletePlateById(plate.Guid);
                            }

                            // Setting this back to true lets GetNextPlate read from the store
                            // again and lets the handler use the memory queue.
                            m_connectedToHttp = true;
                            success = true;
                            break;
                        }
                        catch (Exception ex)
                        {
                            if (!errorReported)
                            {
                                Log.LogWarning(SourceName, $"Http POST failed with server '{m_settings.Server}': {ex.Message}");
                                Log.LogWarning(SourceName,
                                    $"Will try to upload the plate '{plate.LprRead}' every 30 seconds. No more errors will be reported for this plate.");

                                // Later plates from the handler go to the store while this plate
                                // keeps retrying.
                                m_connectedToHttp = false;
                                errorReported = true;
                                // The failing plate is persisted right away, so it survives even
                                // if the process stops while retrying.
                                SavePlateInStoreForward(plate);
                            }

                            // Thirty one-second delays instead of one 30-second delay, so disposal
                            // is noticed within about a second.
                            for (var i = 0; i < 30 && !m_disposed; i++)
                            {
                                await Task.Delay(1000).ConfigureAwait(false);
                            }
                        }
                    }
                    // Logs the upload only for a plate that had failed at least once.
                    if (errorReported && !m_disposed)
                    {
                        Log.LogInformation(SourceName, "Plate " + plate.LprRead + " uploaded!");
                    }

                    return success;
                }
            }
        }
    }
}
