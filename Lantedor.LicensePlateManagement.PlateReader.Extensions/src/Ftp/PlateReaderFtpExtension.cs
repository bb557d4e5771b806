/*
 * Uploads license plate reads to an FTP server as XML files built from a tag template, with
 * optional JPEG image files, and falls back to a store-and-forward database while the server
 * cannot be reached. The plate reader manager's best-plate event compresses each read and queues
 * it, and a single background worker thread uploads queued plates in FIFO order. The worker
 * refills the queue from the database whenever the queue is empty. The queue, its wait event and
 * the connection flag are shared between the event thread and the worker. Open must run first: it
 * loads settings, subscribes to the event and starts the worker, and Close or Dispose stops it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using QualaZo.Common.Objects.PlateReader.Interface;
using QualaZo.LPR.Interface;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Extensions.Common;
using Lantedor.LicensePlateManagement.Sharp.Common;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface;
using QualaZo.Common.Utilities.Geometry;
using Lantedor.LicensePlateManagement.Logger;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.Ftp
{
    /// <summary>
    /// Holds one FTP destination per instance; every instance shares one static lock for network
    /// access, so uploads and connection tests never run in parallel.
    /// </summary>
    public class PlateReaderFtpExtension : IPlateReaderExtension, IDisposable
    {
        #region Properties

        public Dictionary<string, string> Details => null;

        public Point2d Coords { get; }

        /// <summary>
        /// Database size and record counts are delegated to the store-and-forward manager and read
        /// live on each access.
        /// </summary>
        public ulong ActualDatabaseSize => m_storeForwardManager.GetDatabaseSize();

        public ulong MaxDatabaseSize => m_storeForwardManager.GetMaxDatabaseSize();

        public int NumberOfDatabaseRecords => m_storeForwardManager.NumberOfStoredPlates();

        public bool HasUpdaterServiceClient => false;

        /// <summary>
        /// Reflects the outcome of the latest upload attempt, not a live probe of the server.
        /// </summary>
        public bool IsConnectedToGateway => m_connectedToFtp;

        public string GatewayConnection => m_settings != null ? m_settings.Server : string.Empty;

        public string Name => SharpExtensions.FtpExtension.Name;

        public string Version => SharpExtensions.FtpExtension.Version;

        /// <summary>
        /// Takes the queue lock so the count is not read while the event thread enqueues or trims.
        /// </summary>
        private bool HasPendingPlates
        {
            get
            {
                lock (m_pendingPlates)
                {
                    return m_pendingPlates.Count != 0;
                }
            }
        }

        #endregion

        #region Fields

        private const string DetailConnectionState = "Connection State";
        private const string DetailNumberOfDatabaseRecords = "Number of records in database";
        private const string DetailServerNameKey = "Server Name";
        /// <summary>
        /// Caps the in-memory queue, and is also the number of stored plates reloaded at a time, so
        /// at most about ten plates' images are held in memory.
        /// </summary>
        private const int ListSize = 10;
        private const string SourceName = "FTP Extension";
        private const string SourceNameVerbose = "FTP Extension (Verbose)";
        /// <summary>
        /// Placeholders that ReplaceTags substitutes into the XML template; the date and time tags
        /// also carry a format string in braces right after them.
        /// </summary>
        private const string TagCameraName = "#CAMERA_NAME#";
        private const string TagContextImage = "#CONTEXT_IMAGE#";
        private const string TagCustomFields = "#CUSTOM_FIELDS#";
        private const string TagDateLocal = "#DATE_LOCAL#";
        private const string TagDateUtc = "#DATE_UTC#";
        private const string TagGuid = "#GUID#";
        private const string TagLatitude = "#LATITUDE#";
        private const string TagLongitude = "#LONGITUDE#";
        private const string TagPlateImage = "#PLATE_IMAGE#";
        private const string TagPlateRead = "#PLATE_READ#";
        private const string TagSharpName = "#SHARP_NAME#";
        private const string TagState = "#PLATE_STATE#";
        private const string TagTimeLocal = "#TIME_LOCAL#";
        private const string TagTimeUtc = "#TIME_UTC#";
        private const string TagTimeZone = "#TIME_ZONE#";
        /// <summary>
        /// Static so that TestConnection, SimulateUpload's callers and every instance's Upload
        /// serialize their FTP requests across the process.
        /// </summary>
        private static readonly object s_testingConnectionLock = new object();

        private readonly Dictionary<string, string> m_details = new Dictionary<string, string>
        {
            { DetailServerNameKey, "" },
            { DetailNumberOfDatabaseRecords, "" },
            { DetailConnectionState, "" }
        };

        /// <summary>
        /// Can be absent: StorePlate and the delete after upload use null-conditional calls,
        /// although other members call it directly.
        /// </summary>
        private readonly IStoreForwardManager m_storeForwardManager;

        /// <summary>
        /// Doubles as the lock object for every access to the queue and for building a plate in
        /// OnBestPlateChanged.
        /// </summary>
        private readonly Queue<IStorageLicensePlate> m_pendingPlates = new Queue<IStorageLicensePlate>();

        /// <summary>
        /// Auto-reset, so each Set wakes the worker once; set on new plates, on reloaded plates and
        /// by Dispose to release the wait.
        /// </summary>
        private readonly AutoResetEvent m_plateAvailableEvent = new AutoResetEvent(false);

        /// <summary>
        /// The plate the worker is currently uploading; PersistPendingPlates saves it last so it
        /// stays behind the queued plates it came before.
        /// </summary>
        private IStorageLicensePlate m_currentPlate;

        private bool m_disposed;

        private Images m_images;

        /// <summary>
        /// Starts true so the first reads are queued for upload rather than written straight to the
        /// database.
        /// </summary>
        private bool m_connectedToFtp = true;

        private Thread m_pendingPlatesProcessingThread;

        private readonly IPlateReaderManager m_plateReaderManager;

        private FtpExtensionSettings m_settings;

        /// <summary>
        /// Cached by ValidateTemplate so that each upload passes the flags to ReplaceTags without
        /// scanning the template again.
        /// </summary>
        private bool m_templateContainsContextImageTag;

        private bool m_templateContainsLprImageTag;

        private string m_xmlTemplate;

        private readonly IHashing m_hash;

        #endregion

        #region Methods

        /// <summary>
        /// Only stores dependencies and registers the verbose log source; nothing is uploaded until
        /// Open has parsed settings.
        /// </summary>
        public PlateReaderFtpExtension(IStoreForwardManager storeForwardManager, IHashing hash, IPlateReaderManager plateReaderManager)
        {
            Logger.Log.RegisterSourceIfNecessary(SourceNameVerbose, false);

            m_storeForwardManager = storeForwardManager;
            m_hash = hash;
            m_plateReaderManager = plateReaderManager;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Guarded so that a second call does nothing. m_disposed is set before the event is
        /// signalled, so when the worker wakes it sees the flag, leaves its loops and saves what is
        /// still queued.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (m_disposed)
            {
                return;
            }

            m_disposed = true;

            if (!disposing)
            {
                return;
            }

            if (m_plateReaderManager != null)
            {
                // Unsubscribing first stops new plates from arriving while the worker is shutting
                // down; removing a handler that was never added does nothing.
                m_plateReaderManager.AsyncBestPlateChanged -= OnBestPlateChanged;
            }

            if (m_pendingPlatesProcessingThread != null)
            {
                m_plateAvailableEvent.Set();
                // Waits at most five seconds; an Upload stuck in a slow request can outlast this,
                // and the event is closed regardless.
                m_pendingPlatesProcessingThread.Join(5000);
            }

            if (m_plateAvailableEvent != null)
            {
                m_plateAvailableEvent.Close();
            }
        }

        /// <summary>
        /// Runs on the plate reader manager's event thread. It compresses the images to JPEG before
        /// taking the lock, so the slow work stays outside the critical section.
        /// </summary>
        private void OnBestPlateChanged(ILicensePlate bestPlate)
        {
            Log.LogInformation(SourceNameVerbose, "PlateReader.Extensions.FTP.Server Receive Plate : " + bestPlate.Read);

            if (!bestPlate.LprSubImage.IsCompressed)
            {
                bestPlate.LprSubImage.Compress(RawImage.CompressedImageFormatType.CompressedJpeg);
            }

            if (!bestPlate.ContextImage.IsCompressed)
            {
                bestPlate.ContextImage.Compress(RawImage.CompressedImageFormatType.CompressedJpeg);
            }

            lock (m_pendingPlates)
            {
                // Falls back to a default Point2d when no GPS fix is available, so the plate
                // always carries coordinates.
                var gpsCoordinates = m_plateReaderManager.PlateReader.CurrentGpsCoords != null ? m_plateReaderManager.PlateReader.CurrentGpsCoords.Location : new Point2d();

                // The two booleans come from the image flags chosen in Open and tell the stored
                // plate whether context and plate images are wanted.
                var plate = new StorageLicensePlate
                (
                    bestPlate,
                    gpsCoordinates,
                    (m_images & Images.Context) != 0,
                    (m_images & Images.Lpr) != 0
                );

                // While disconnected, new reads go straight to the database and are not queued;
                // the worker reloads them after the connection returns.
                if (!m_connectedToFtp)
                {
                    StorePlate(plate);
                    return;
                }

                m_pendingPlates.Enqueue(plate);

                // Trims from the oldest end: when an 11th plate arrives, the first one queued is
                // stored in the database (if enabled) and its bitmaps are freed, leaving ten.
                while (m_pendingPlates.Count > ListSize)
                {
                    IStorageLicensePlate dequeued = m_pendingPlates.Dequeue();
                    StorePlate(dequeued);
                    dequeued.Dispose(); //Frees the bitmap memory
                }

                // Set while still holding the lock so the worker cannot miss a plate that was just
                // queued.
                m_plateAvailableEvent.Set();
            }
        }

        /// <summary>
        /// Called from Upload on the worker thread the first time an upload fails. It drains the
        /// whole queue into the database, then the current plate, and any exception is logged and
        /// not rethrown.
        /// </summary>
        private void PersistPendingPlates()
        {
            try
            {
                IStorageLicensePlate plateToStore;
                while ((plateToStore = GetNextPendingPlate()) != null)
                {
                    StorePlate(plateToStore);
                    plateToStore.Dispose();
                }

                // Save the current plate last. To preserve the order in which we wanted to handle the reads (FIFO).
                StorePlate(m_currentPlate);
                // Marking it as stored prevents a second database write from StorePlate, and lets
                // ProcessPendingPlates delete it by Guid once the retried upload finally succeeds.
                m_currentPlate.FromStoreForward = true;
            }
            catch (Exception ex)
            {
                Log.LogError(SourceName, "Problem occured while trying to save pending plates to database.", ex);
            }
        }

        /// <summary>
        /// Does nothing when store-and-forward is off. Plates already taken from the database are
        /// skipped so the same read is not stored twice.
        /// </summary>
        private void StorePlate(IStorageLicensePlate licensePlate)
        {
            if (!m_settings.UseStoreAndForward)
            {
                return;
            }

            if (!licensePlate.FromStoreForward)
            {
                m_storeForwardManager?.StorePlate(licensePlate);
            }
        }

        #endregion

        #region IPlateReaderExtension Members

        public void Close()
        {
            Dispose();
        }

        /// <summary>
        /// Returns early, without subscribing or starting the worker, when the XML is empty, the
        /// settings fail to parse, the server is unset or the template fails validation. Only a
        /// fully valid configuration starts the upload pipeline.
        /// </summary>
        public void Open(string xmlExtensionSettings, bool acceptReboot)
        {
            if (string.IsNullOrEmpty(xmlExtensionSettings))
            {
                return;
            }

            m_settings = FtpExtensionSettings.Deserialize(xmlExtensionSettings);

            if (m_settings == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(m_settings.Server))
            {
                Log.LogError(SourceName, "PlateReader.Extensions.FTP.Server not defined...");
                return;
            }

            m_details[DetailServerNameKey] = m_settings.Server;

            // If we don't use store-and-forward, we clean its content
            // in order to avoid uploading old data if the store-and-forward
            // feature is enabled after the plate reader was started.
            if (!m_settings.UseStoreAndForward)
            {
                m_storeForwardManager.Clean();
            }

            // The template must be cached before the image flags below check it for image tags.
            if (!ValidateTemplate())
            {
                return;
            }

            // An image kind is kept on stored plates when it is uploaded as its own file or
            // embedded in the XML template.
            if (m_settings.UploadLprImages || m_xmlTemplate.Contains(TagPlateImage))
            {
                m_images |= Images.Lpr;
            }

            if (m_settings.UploadContextImages || m_xmlTemplate.Contains(TagContextImage))
            {
                m_images |= Images.Context;
            }

            // The worker thread is a background thread, so it does not keep the process alive if
            // Close is never called.
            m_plateReaderManager.AsyncBestPlateChanged += OnBestPlateChanged;
            m_pendingPlatesProcessingThread = new Thread(PendingPlatesProcessingThread)
            {
                Name = "PlateReaderFTPExtension",
                IsBackground = true
            };
            m_pendingPlatesProcessingThread.Start();

            // Runs synchronously at the end of Open and can take up to about three seconds per
            // context camera.
            ContextCamerasImageCheckUp();
        }

        /// <summary>
        /// Builds a fixed sample plate with three custom fields and no images, fills the given
        /// template and sends it once as machine_guid_lpr.xml. Returns whether that single attempt
        /// succeeded, without retrying and without touching the store-and-forward database.
        /// </summary>
        public static bool SimulateUpload(FtpExtensionSettings settings)
        {
            StorageLicensePlate testPlate = new StorageLicensePlate(Guid.NewGuid(), "ABC123", DateTime.Now)
            {
                ContextCameraName = HardwareConfiguration.CameraContextName1,
                LprCameraName = HardwareConfiguration.CameraLprName1,
                SourceUrl = Environment.MachineName,
                LatitudeY = 45.4788645,
                LongitudeX = -73.7633565,
                CustomFieldsDictionary = new Dictionary<string, CustomField>(),
                PlateImage = null,
                ContextImage = null,
                FromStoreForward = false
            };

            // Context
            if (!testPlate.CustomFieldsDictionary.ContainsKey("Context"))
            {
                testPlate.CustomFieldsDictionary.Add("Context", new CustomField
                {
                    Score = 1f,
                    Value = "Quebec"
                });
            }
            else
            {
                testPlate.CustomFieldsDictionary["Context"] = new CustomField
                {
                    Score = 1f,
                    Value = "Quebec"
                };
            }

            // State Name
            if (!testPlate.CustomFieldsDictionary.ContainsKey("State Name"))
            {
                testPlate.CustomFieldsDictionary.Add("State Name", new CustomField
                {
                    Score = 0.99f,
                    Value = "QC"
                });
            }
            else
            {
                testPlate.CustomFieldsDictionary["State Name"] = new CustomField
                {
                    Score = 0.99f,
                    Value = "QC"
                };
            }

            // Confidence Score
            if (!testPlate.CustomFieldsDictionary.ContainsKey("Confidence Score"))
            {
                testPlate.CustomFieldsDictionary.Add("Confidence Score", new CustomField
                {
                    Score = 1f,
                    Value = "85"
                });
            }
            else
            {
                testPlate.CustomFieldsDictionary["Confidence Score"] = new CustomField
                {
                    Score = 1f,
                    Value = "85"
                };
            }

            Log.LogInformation(SourceName, $"Sending a test plate ({testPlate.LprRead}) to the server '{settings.Server}'.");

            // Uses the same machine-name-plus-Guid naming as real uploads, so the test file
            // matches the names the server will receive later.
            string filename = Environment.MachineName + "_" + testPlate.Guid;

            // Image tags are still resolved; with null images they become empty strings in the
            // output.
            bool templateContainsLprImageTag = settings.Template.Contains(TagPlateImage);
            bool templateContainsContextImageTag = settings.Template.Contains(TagContextImage);

            string xmlTestPlate = ReplaceTags(testPlate, settings.Template, templateContainsContextImageTag, templateContainsLprImageTag);

            byte[] data = System.Text.Encoding.UTF8.GetBytes(xmlTestPlate);

            return UploadOnce(settings, filename + "_lpr.xml", data, data.Length);
        }

        /// <summary>
        /// Returns false without contacting the server when the standardized URI is not ftp.
        /// Otherwise it sends PWD twice under the shared lock; any failure throws to the caller
        /// rather than returning false.
        /// </summary>
        public static bool TestConnection(FtpExtensionSettings settings)
        {
            var uri = new Uri(settings.StandardizedUriStr);

            if (uri.Scheme != Uri.UriSchemeFtp)
            {
                return false;
            }

            lock (s_testingConnectionLock)
            {
                var ftpRequest = (FtpWebRequest)WebRequest.Create(uri);
                ftpRequest.Method = WebRequestMethods.Ftp.PrintWorkingDirectory;
                ftpRequest.Credentials = new NetworkCredential(settings.Username, settings.Password);
                ftpRequest.KeepAlive = false;

                // GetResponse throws on authentication or connection failure, which is what makes
                // this a real check.
                WebResponse ftpResponse = ftpRequest.GetResponse();
                ftpResponse.Close();

                // Sometimes, the first list returns nothing... no idea why, but list a second time.
                ftpRequest = (FtpWebRequest)WebRequest.Create(uri);
                ftpRequest.Method = WebRequestMethods.Ftp.PrintWorkingDirectory;
                ftpRequest.Credentials = new NetworkCredential(settings.Username, settings.Password);
                ftpRequest.KeepAlive = false;

                ftpResponse = ftpRequest.GetResponse();
                ftpResponse.Close();

                return true;
            }
        }

        /// <summary>
        /// Leaves an image that is already compressed unchanged, so calling it twice never
        /// compresses twice.
        /// </summary>
        private static void CompressImage(RawImage image, RawImage.CompressedImageFormatType imageFormat)
        {
            if (image.IsCompressed)
            {
                return;
            }

            image.Compress(imageFormat);
        }

        /// <summary>
        /// Only 640x240 and 768x288 or wider images get their lines doubled; any other size, or a
        /// null image, is left as it is.
        /// </summary>
        private static void DoubleUpLineIfNotProportionalDimensions(RawImage image)
        {
            if (image == null)
            {
                return;
            }

            if ((image.Height == 240 && image.Width >= 640) || (image.Height == 288 && image.Width >= 768))
            {
                image.DoubleUpLines();
            }
        }

        /// <summary>
        /// Formats the image properties with the invariant culture for log lines and for the
        /// #EXTRA_DEBUG# template tag.
        /// </summary>
        private static string GetImageInfo(RawImage image)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "Image {0}x{1} CF:{2} IsC:{3} Sz:{4} BiPP:{5} ByPP:{6} IsCol:{7} Str:{8} ",
                image.Width, image.Height, image.ColorFormat, image.IsCompressed, image.Size, image.BitPerPixel, image.BytesPerPixel, image.IsColour, image.Stride);
        }

        /// <summary>
        /// Startup diagnostic only: for each context camera it grabs the last image, logs its
        /// properties, then doubles lines and compresses it to log the ratio. Any exception is
        /// downgraded to a warning so Open still succeeds.
        /// </summary>
        private void ContextCamerasImageCheckUp()
        {
            Log.LogInformation(SourceName, "Context cameras image startup check...");
            try
            {
                IPlateReader pr = m_plateReaderManager.PlateReader;
                // Polls every 100 ms while no image has arrived; with 3000 ms total the loop stops
                // once 100 ms remain, so at most 29 retries happen, about 2.9 seconds.
                int timeout = 100;
                int totalWaitTime = 3000;

                foreach (CameraInfo cam in pr.CamerasFromName.Values)
                {
                    if (cam.Purpose == CameraPurposeType.Context)
                    {
                        using (var image = new RawImage())
                        {
                            pr.GetLastImage(cam.Name, image, true);

                            while ((image == null || image.Size == 0) && totalWaitTime > timeout)
                            {
                                Thread.Sleep(timeout);
                                totalWaitTime -= timeout;
                                pr.GetLastImage(cam.Name, image, true);
                            }

                            // Adding one keeps the percentage below from dividing by zero on an
                            // empty image.
                            int uncompressedSize = image.Size + 1;  //Size is never 0

                            Log.LogInformation(SourceName, string.Format("\t\"{0}\" (original) : ", cam.Name) + GetImageInfo(image));

                            DoubleUpLineIfNotProportionalDimensions(image);

                            CompressImage(image, RawImage.CompressedImageFormatType.CompressedJpeg);

                            // Integer arithmetic: an original of 921600 bytes gives 921601, and a
                            // compressed size of 92160 gives (921601-92160)*100/921601 = 89
                            // percent.
                            Log.LogInformation(SourceName, string.Format("\t\"{0}\" (compressed {1}%) : ", cam.Name, (uncompressedSize - image.Size) * 100 / uncompressedSize) + GetImageInfo(image));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "ContextCamerasImageCheckUp Exception", ex);
            }
        }

        /// <summary>
        /// Returns null when the queue is empty; the lock makes the check and the dequeue one step
        /// against the event thread.
        /// </summary>
        private IStorageLicensePlate GetNextPendingPlate()
        {
            IStorageLicensePlate nextPendingPlate = null;
            lock (m_pendingPlates)
            {
                if (m_pendingPlates.Count != 0)
                {
                    nextPendingPlate = m_pendingPlates.Dequeue();
                }
            }

            return nextPendingPlate;
        }

        /// <summary>
        /// Keeps the worker fed. With an empty queue it pulls up to ten stored plates and signals
        /// only if it found some; with a non-empty queue it signals anyway so the next wait returns
        /// at once.
        /// </summary>
        private void LoadPersistedReadsIfNecessary()
        {
            lock (m_pendingPlates)
            {
                if (m_pendingPlates.Count == 0)
                {
                    // Reloaded plates stay in the database until a successful upload deletes them,
                    // so a crash before then still keeps them.
                    List<IStorageLicensePlate> storedPlates = m_storeForwardManager.ReadXStoredPlates(ListSize);
                    if (storedPlates.Count > 0)
                    {
                        foreach (IStorageLicensePlate plate in storedPlates)
                        {
                            m_pendingPlates.Enqueue(plate);
                        }
                        m_plateAvailableEvent.Set();
                    }
                }
                else
                {
                    m_plateAvailableEvent.Set();
                }
            }
        }

        /// <summary>
        /// Caches the template and its image-tag flags. A null template makes Contains throw, which
        /// is logged, and false stops Open.
        /// </summary>
        private bool ValidateTemplate()
        {
            try
            {
                m_xmlTemplate = m_settings.Template;
                m_templateContainsLprImageTag = m_xmlTemplate.Contains(TagPlateImage);
                m_templateContainsContextImageTag = m_xmlTemplate.Contains(TagContextImage);
                return true;
            }
            catch (Exception ex)
            {
                Log.LogError(SourceName, "PlateReader.Extensions.FTP.Server File " + m_settings.Template + " Error...", ex);
                return false;
            }
        }

        /// <summary>
        /// Worker loop: refill from the database, wait for a signal, then upload until the queue is
        /// empty. A thread abort is logged as information and any other exception ends the thread
        /// with a warning.
        /// </summary>
        private void PendingPlatesProcessingThread()
        {
            try
            {
                while (!m_disposed)
                {
                    LoadPersistedReadsIfNecessary();

                    //Wait until the event is set.
                    m_plateAvailableEvent.WaitOne();

                    // ProcessPendingPlates waits until connection is back to upload extension data.
                    // Proceed with reads processing.
                    ProcessPendingPlates();
                }
                // Reached only after Dispose, so unsent plates that did not come from the database
                // are saved before the thread exits.
                if (m_disposed)
                {
                    SavePendingPlatesInStoreForward();
                }
            }
            catch (ThreadAbortException)
            {
                Log.LogInformation(SourceName, "The main thread of FTP extension was aborted.");
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, "The main thread of FTP extension just expectedly died.", ex);
            }
        }

        /// <summary>
        /// Reloads from the database before each dequeue, so after the live queue drains, stored
        /// plates are uploaded in batches of up to ten without waiting for a new read.
        /// </summary>
        private void ProcessPendingPlates()
        {
            while (HasPendingPlates && !m_disposed)
            {
                LoadPersistedReadsIfNecessary();
                m_currentPlate = GetNextPendingPlate();
                if (m_currentPlate != null)
                {
                    try
                    {
                        UploadPlateToServer(m_currentPlate);
                        // Checks the connection flag because Upload also returns when the instance
                        // is disposed mid-retry; the stored copy is deleted only after a real
                        // upload.
                        if (m_currentPlate.FromStoreForward && m_connectedToFtp)
                        {
                            m_storeForwardManager?.DeletePlateById(m_currentPlate.Guid);
                        }
                    }
                    catch
                    {
                        // Any exception in tag replacement, compression or upload sends the plate
                        // to the database, unless it was already stored.
                        StorePlate(m_currentPlate);
                    }
                    finally
                    {
                        // Runs on both paths, so the plate's bitmaps are freed as soon as the
                        // worker is done with it.
                        m_currentPlate.Dispose(); //Frees the bitmap memory
                    }
                }
            }
        }

        /// <summary>
        /// Static so SimulateUpload can use it. It fills the template in a fixed order: read and
        /// Guid, formatted date and time tags, machine, time zone, camera and coordinates, state,
        /// custom fields, then base64 JPEG images. Tags with nothing to fill in are left in the
        /// output as they are.
        /// </summary>
        private static string ReplaceTags(IStorageLicensePlate licensePlate, string xmlTemplate, bool templateContainsContextImageTag, bool templateContainsLprImageTag)
        {
            System.Globalization.CultureInfo invariantCulture = System.Globalization.CultureInfo.InvariantCulture;
            // Date tags use the timestamp as stored, and UTC tags use this conversion, so the two
            // can differ by the local offset.
            DateTime utcDateTime = licensePlate.TimeStamp.ToUniversalTime();

            var builder = new System.Text.StringBuilder(xmlTemplate);
            builder.Replace(TagPlateRead, licensePlate.LprRead);
            builder.Replace(TagGuid, licensePlate.Guid.ToString());

            // #DATE_LOCAL#{yyyy-MM-dd}, #TIME_LOCAL#{HH:mm:ss}, #DATE_UTC#{yyyy-MM-dd} and #TIME_UTC#{HH:mm:ss}.
            System.Text.RegularExpressions.MatchCollection aMatches = System.Text.RegularExpressions.Regex.Matches(xmlTemplate,
                    string.Format("({0}|{1}|{2}|{3}){{(.*?)}}", TagDateLocal, TagTimeLocal, TagDateUtc, TagTimeUtc),
                    System.Text.RegularExpressions.RegexOptions.Multiline);

            // Matches come from the raw template, and each one replaces every copy of its full
            // text: #TIME_UTC#{HH:mm} becomes the UTC time formatted as HH:mm. The lazy pattern
            // ends the format at the first closing brace.
            foreach (System.Text.RegularExpressions.Match match in aMatches)
            {
                try
                {
                    switch (match.Groups[1].Value)
                    {
                        case TagDateLocal:
                        case TagTimeLocal:
                            builder.Replace(match.Groups[0].Value, licensePlate.TimeStamp.ToString(match.Groups[2].Value, invariantCulture));
                            break;
                        case TagDateUtc:
                        case TagTimeUtc:
                            builder.Replace(match.Groups[0].Value, utcDateTime.ToString(match.Groups[2].Value, invariantCulture));
                            break;
                    }
                }
                catch (FormatException)
                {
                    // A bad format string is logged and its tag is left unreplaced, but the other
                    // tags are still filled.
                    Log.LogWarning(SourceName, $"DateTime format error. Tag: {match.Groups[1].Value}, Format: {match.Groups[2].Value}");
                }
            }

            builder.Replace(TagSharpName, Environment.MachineName);
            builder.Replace(TagTimeZone, TimeZoneInfo.Local.Id);
            // Falls back to the literal ContextCamera when the plate has no context camera name.
            builder.Replace(TagCameraName, !string.IsNullOrEmpty(licensePlate.ContextCameraName) ? licensePlate.ContextCameraName : "ContextCamera");

            // The invariant culture keeps a dot as the decimal separator whatever the machine's
            // locale.
            builder.Replace(TagLongitude, licensePlate.LongitudeX.ToString(invariantCulture));
            builder.Replace(TagLatitude, licensePlate.LatitudeY.ToString(invariantCulture));

            // Replace "State Name" custom field tag #PLATE_STATE#.
            if (licensePlate.CustomFieldsDictionary.ContainsKey("State Name"))
            {
                // #PLATE_STATE# is filled only when a State Name custom field exists; otherwise
                // the tag stays in the output.
                builder.Replace(TagState, licensePlate.CustomFieldsDictionary["State Name"].Value);
            }

            // Replace optional "Name" custom field tag #CUSTOM_FIELDS#{Name}.
            var replace = new System.Text.RegularExpressions.Regex(string.Format("(?<ReplaceString>{0}({{(?<CustomField>.*)}})?)", TagCustomFields));

            // Replacements start from the end to preserve strings.
            var regexMatches = replace.Matches(builder.ToString()).OfType<System.Text.RegularExpressions.Match>().OrderByDescending(t => t.Index);

            // Builds the full custom field line used if no field is specified.
            var customFieldBuilder = new System.Text.StringBuilder();
            // Joins every field as Key=Value; pairs, e.g. Context=Quebec;State Name=QC;Confidence
            // Score=85; for the plain tag.
            foreach (KeyValuePair<string, CustomField> customField in licensePlate.CustomFieldsDictionary)
            {
                customFieldBuilder.Append($"{customField.Key}={customField.Value.Value};");
            }

            // A named tag such as #CUSTOM_FIELDS#{Context} takes that field's value, or an empty
            // string when the plate lacks it. A bare #CUSTOM_FIELDS# takes the joined list.
            foreach (System.Text.RegularExpressions.Match regexMatch in regexMatches)
            {
                System.Text.RegularExpressions.Group field = regexMatch.Groups["CustomField"];
                System.Text.RegularExpressions.Group replaceString = regexMatch.Groups["ReplaceString"];

                string replacementValue = string.Empty;
                if (field != null && !string.IsNullOrEmpty(field.Value))
                {
                    // Replace a specific custom field #CUSTOM_FIELDS#{Name}.
                    if (licensePlate.CustomFieldsDictionary.ContainsKey(field.Value))
                    {
                        replacementValue = licensePlate.CustomFieldsDictionary[field.Value].Value;
                    }
                }
                else
                {
                    // Replace with all available custom fields #CUSTOM_FIELDS#.
                    replacementValue = customFieldBuilder.ToString();
                }

                // Replaces only within the match's own index range, which stays valid because
                // matches are handled from the end backwards.
                builder.Replace(replaceString.Value, replacementValue, replaceString.Index, replaceString.Length);
            }

            // #PLATE_IMAGE#
            if (templateContainsLprImageTag)
            {
                // A null plate image clears the tag. A non-null image with no data after
                // compression leaves the tag in place.
                if (licensePlate.PlateImage != null)
                {
                    if (!licensePlate.PlateImage.IsCompressed)
                    {
                        licensePlate.PlateImage.Compress(RawImage.CompressedImageFormatType.CompressedJpeg);
                    }

                    if (licensePlate.PlateImage.Data != null)
                    {
                        string sJpegB64 = Convert.ToBase64String(licensePlate.PlateImage.Data);
                        builder.Replace(TagPlateImage, sJpegB64);
                    }
                }
                else
                {
                    // A null image becomes an empty string so the XML carries no leftover
                    // placeholder.
                    builder.Replace(TagPlateImage, string.Empty);
                }
            }

            // #CONTEXT_IMAGE#
            if (templateContainsContextImageTag)
            {
                if (licensePlate.ContextImage != null)
                {
                    string sLog = GetImageInfo(licensePlate.ContextImage);
                    DoubleUpLineIfNotProportionalDimensions(licensePlate.ContextImage);

                    if (!licensePlate.ContextImage.IsCompressed)
                    {
                        CompressImage(licensePlate.ContextImage, RawImage.CompressedImageFormatType.CompressedJpeg);
                    }

                    GC.Collect();

                    sLog += GetImageInfo(licensePlate.ContextImage);

                    // #EXTRA_DEBUG# receives the context image's properties before and after
                    // compression, written one after the other.
                    builder.Replace("#EXTRA_DEBUG#", sLog);

                    if (licensePlate.ContextImage.Data != null)
                    {
                        string sJpegB64 = Convert.ToBase64String(licensePlate.ContextImage.Data);
                        builder.Replace(TagContextImage, sJpegB64);
                    }
                }
                else
                {
                    builder.Replace(TagContextImage, string.Empty);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Saves the queue without dequeuing it; plates reloaded from the database are skipped
        /// because they are already stored.
        /// </summary>
        private void SavePendingPlatesInStoreForward()
        {
            // Save pending data in store-and-forward feature only if it is enabled
            // to avoid spending useless time and resource.
            if (!m_settings.UseStoreAndForward)
            {
                return;
            }

            lock (m_pendingPlates)
            {
                // Takes the queue lock so a late event cannot change the queue during the loop.
                foreach (IStorageLicensePlate plate in m_pendingPlates)
                {
                    if (!plate.FromStoreForward)
                    {
                        m_storeForwardManager.StorePlate(plate);
                    }
                }
            }
        }

        /// <summary>
        /// Retries until success or disposal, so the worker blocks here for as long as the server
        /// is down. Returns true only after a completed write and false for invalid input or
        /// shutdown during retries.
        /// </summary>
        private bool Upload(string fileName, byte[] data, int dataSize, bool useBinary)
        {
            // Empty names, null data and non-positive sizes are rejected before any network work;
            // this also skips images that were never compressed.
            if (string.IsNullOrEmpty(fileName) || data == null || dataSize <= 0)
            {
                return false;
            }

            bool logSent = false;

            while (!m_disposed)
            {
                try
                {
                    // The lock covers only one attempt, not the 30-second wait, so other instances
                    // and connection tests can run between retries.
                    lock (s_testingConnectionLock)
                    {
                        // The file name is resolved as a relative reference against the configured
                        // base URI.
                        Uri uploadUri = new Uri(new Uri(m_settings.StandardizedUriStr), fileName);

                        // Get the object used to communicate with the server.
                        FtpWebRequest ftpRequest = (FtpWebRequest)WebRequest.Create(uploadUri);
                        ftpRequest.Credentials = new NetworkCredential(m_settings.Username, m_settings.Password);
                        ftpRequest.Method = WebRequestMethods.Ftp.UploadFile;
                        ftpRequest.UseBinary = useBinary;
                        ftpRequest.ContentLength = dataSize;
                        ftpRequest.KeepAlive = true; // Keep the session alive.

                        using (var stream = ftpRequest.GetRequestStream())
                        {
                            stream.Write(data, 0, dataSize);
                        }
                        // A success after failures restores the flag, so OnBestPlateChanged queues
                        // new reads again instead of storing them.
                        m_connectedToFtp = true;
                    }
                    break;
                }
                catch (Exception ex)
                {
                    if (!logSent)
                    {
                        Log.LogWarning(SourceName, $"FTP Error with server '{m_settings.Server}': {ex.Message}");
                        Log.LogWarning(SourceName, "Will try to upload the file " + fileName + " every 30 seconds. No more errors will be reported for this file.");
                        // Set before PersistPendingPlates so that plates arriving meanwhile go
                        // straight to the database rather than into the queue being drained.
                        m_connectedToFtp = false;
                        logSent = true;

                        // When connection is lost, save all waiting data and extension reports.
                        PersistPendingPlates();
                    }
                    // Wait 30 seconds before trying again, but check the disconnection flag every second to stop quickly if requested.
                    for (int i = 0; (i < 30) && !m_disposed; ++i)
                    {
                        Thread.Sleep(1000);
                    }
                }
            }

            // Logs the recovery only when this file had failed at least once, matching the single
            // warning above.
            if (logSent && !m_disposed)
            {
                Log.LogInformation(SourceName, "File " + fileName + " uploaded!");
            }

            // After a dispose during retries the flag is still false from the failure, so callers
            // see false.
            return m_connectedToFtp;
        }

        /// <summary>
        /// Static version of Upload that attempts an upload only once.
        /// This is used for testing the connectivity to the server.
        /// </summary>
        private static bool UploadOnce(FtpExtensionSettings settings, string fileName, byte[] data, int dataSize)
        {
            // Same input checks as Upload; any exception during the single attempt makes the
            // method return false.
            if (string.IsNullOrEmpty(fileName) || data == null || dataSize <= 0)
            {
                return false;
            }

            try
            {
                Uri uploadUri = new Uri(new Uri(settings.StandardizedUriStr), fileName);

                FtpWebRequest ftpRequest = (FtpWebRequest)WebRequest.Create(uploadUri);
                ftpRequest.Method = WebRequestMethods.Ftp.UploadFile;
                ftpRequest.Credentials = new NetworkCredential(settings.Username, settings.Password);
                ftpRequest.KeepAlive = false;
                ftpRequest.UseBinary = false;
                ftpRequest.ContentLength = dataSize;

                using (var stream = ftpRequest.GetRequestStream())
                {
                    stream.Write(data, 0, dataSize);
                }
            }
            catch (Exception ex)
            {
                return ex == null;
            }

            return true;
        }

        /// <summary>
        /// Compresses to JPEG if needed and sends the compressed bytes in binary mode; a null image
        /// is skipped without an upload.
        /// </summary>
        private void UploadImage(string filename, RawImage image)
        {
            if (image == null)
            {
                return;
            }

            if (!image.IsCompressed)
            {
                image.Compress(RawImage.CompressedImageFormatType.CompressedJpeg);
            }

            Upload(filename, image.Data, image.Size, true);
        }

        /// <summary>
        /// Sends up to three files named machine_guid: _lpr.jpg, then _ctx.jpg, then _lpr.xml. Each
        /// call to Upload blocks until that file is sent or the instance is disposed, so the files
        /// always arrive in this order.
        /// </summary>
        private void UploadPlateToServer(IStorageLicensePlate currentPlate)
        {
            string filename = Environment.MachineName + "_" + currentPlate.Guid;

            // Upload pictures
            if (m_settings.UploadLprImages)
            {
                UploadImage(filename + "_lpr.jpg", currentPlate.PlateImage);
            }

            if (m_settings.UploadContextImages)
            {
                // Lines are doubled before compression so the uploaded context JPEG has the
                // adjusted height.
                DoubleUpLineIfNotProportionalDimensions(currentPlate.ContextImage);

                GC.Collect();
                UploadImage(filename + "_ctx.jpg", currentPlate.ContextImage);
            }

            // Read template
            string xmlPlate = ReplaceTags(currentPlate, m_xmlTemplate, m_templateContainsContextImageTag, m_templateContainsLprImageTag);

            // UTF-8 bytes sent with UseBinary false, so the XML travels in ASCII transfer mode,
            // unlike the images.
            byte[] data = System.Text.Encoding.UTF8.GetBytes(xmlPlate);

            // Upload data to the server
            Upload(filename + "_lpr.xml", data, data.Length, false);
        }

        #endregion
    }
}
