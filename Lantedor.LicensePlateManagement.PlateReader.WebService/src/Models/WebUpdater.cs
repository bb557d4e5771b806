/*
 * Stores update files that the Portal uploads for one of five application types, and launches the
 * separately shipped WebUpdater server process. The constructor resolves the upload root
 * m_uploadPath from the updater service's registry entry and configuration file, and every folder
 * then hangs off it through GetUploadFolder as root, application folder, NoVersion.
 * InitializeApplicationUpload empties an application's folder, InitializeUpload removes an earlier
 * copy of one file, Upload writes chunks at given offsets, ValidateUpload compares the resulting
 * size with the expected one, and CompleteApplicationUpload writes the serialized UpdateInfo
 * beside them. StartWebUpdaterServer unpacks a WebUpdater zip found among the SharpOS uploads,
 * checks its signature and starts it.
 */
namespace Lantedor.LicensePlateManagement.PlateReader.WebService.Models
{
    using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Diagnostics;
    using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
    using Lantedor.LicensePlateManagement.PlateReader.WebService.Utilities;
    using Lantedor.LicensePlateManagement.Sharp.Common.Entities;
    using Lantedor.LicensePlateManagement.Sharp.Common.Models;
    using Microsoft.Win32;
    using System;
    using System.Configuration;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Reflection;
    using System.Security.Policy;
    using System.Xml.Serialization;
    using QualaZo.Common.Utilities.Files;
    using LantedorLogger = Lantedor.LicensePlateManagement.Logger.Log;

    /// <summary>
    /// Handles the upload of application updates and the start of the web updater server.
    /// </summary>
    public sealed class WebUpdater: IWebUpdater
    {
        /// <summary>
        /// Subfolder appended to the configured data folder or to the service folder to form
        /// m_uploadPath.
        /// </summary>
        private const string CacheFolder = "Cache";

        /// <summary>
        /// Key in the updater service's appSettings whose value, when set and not empty, replaces
        /// the service folder as the base of m_uploadPath.
        /// </summary>
        private const string ConfiguredDataFolder = "DataFolder";

        /// <summary>
        /// Registry subkey under HKEY_LOCAL_MACHINE whose ImagePath value locates the updater
        /// service executable.
        /// </summary>
        private const string LantedorUpdaterServiceKey = @"System\CurrentControlSet\Services\LantedorUpdater";

#pragma warning disable S1192
        /// <summary>
        /// Last path segment of every folder returned by GetUploadFolder.
        /// </summary>
        private const string NoVersionFolder = "NoVersion";
#pragma warning restore S1192

        /// <summary>
        /// Name of the one-line version file read by GetProductVersion and written by
        /// UploadProductVersion.
        /// </summary>
        private const string SharpProductVersionFileName = "SharpOSUpdate.version";

        private const string UpdaterServiceConfigurationFile = "Lantedor.UpdaterService.exe.config";

        private const string WebUpdaterApplicationName = "Lantedor.WebUpdater.Server.exe";

        /// <summary>
        /// Returned to callers as the server's path and used in the logged local URL.
        /// </summary>
        private const string WebUpdaterServerName = "/WebUpdate/";

        /// <summary>
        /// Event source registered in the constructor and passed to every LantedorLogger call in
        /// this class.
        /// </summary>
        private const string WebUpdaterSourceName = "WebUpdater";

        /// <summary>
        /// Root of all upload folders; it is empty only after combining the configured data folder
        /// throws, in which case ValidateUploadPath re-runs the lookup and throws if it is still
        /// empty.
        /// </summary>
        private string m_uploadPath;

        /// <summary>
        /// Initializes a new instance of the <see cref="WebUpdater"/> class.
        /// </summary>
        public WebUpdater()
        {
            // Resolves m_uploadPath; a missing service registry entry is only logged by
            // FindUpdaterServicePath, not thrown.
            InitializeUpdaterHandling();
            LantedorLogger.RegisterSourceIfNecessary(WebUpdaterSourceName, true);
        }

        /// <inheritdoc />
        public string IsRunning()
        {
            var updateInfo = new UpdateInfo
            {
                Application = ApplicationType.WebUpdater
            };

            // Only the file name matters here: the process name compared is
            // Lantedor.WebUpdater.Server, the executable name without its extension.
            var localFile = GetLocalUploadFile(updateInfo, WebUpdaterApplicationName);
            // Any running process with that name counts, giving the server path; none gives an
            // empty string.
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(localFile)).Length == 0 ? string.Empty : WebUpdaterServerName;
        }

        /// <inheritdoc />
        public void CompleteApplicationUpload(UpdateInfo updateInfo)
        {
            // Re-attempts the root lookup when it is empty and throws InvalidOperationException
            // when it still is.
            ValidateUploadPath();

            // The target is the application name plus .bin in its upload folder, e.g.
            // WebUpdater.bin for ApplicationType.WebUpdater, since the enum value is concatenated
            // by name.
            var localFile = GetLocalUploadFile(updateInfo, GetInformationFile(updateInfo));
            var folder = Path.GetDirectoryName(localFile);
            if (folder != null)
            {
                Directory.CreateDirectory(folder);
            }

            // Serializes into memory first so the file is written in a single call with the
            // complete XML.
            using (var buffer = new MemoryStream())
            {
                var serializer = new XmlSerializer(typeof(UpdateInfo));
                serializer.Serialize(buffer, updateInfo);

                FileDirect.WriteAllBytes(localFile, buffer.ToArray());
            }
        }

        /// <inheritdoc />
        public string GetProductVersion()
        {
            // Looks in the running application's base directory, not under m_uploadPath.
            var productVersionpath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SharpProductVersionFileName);

            if (!File.Exists(productVersionpath))
            {
                return string.Empty;
            }
            // Returns the first line; an existing but empty file yields null from FirstOrDefault,
            // not an empty string.
            return File.ReadAllLines(productVersionpath).AsQueryable().FirstOrDefault();
        }

        /// <inheritdoc />
        public void InitializeApplicationUpload(UpdateInfo updateInfo)
        {
            if (updateInfo == null)
            {
                throw new ArgumentNullException(nameof(updateInfo), "The update information must be specified.");
            }

            ValidateUploadPath();
            // Deletes and recreates the application's whole upload folder; failures there are
            // logged as a warning and not rethrown, so this call can succeed with old files left
            // in place.
            CleanApplicationFolder(updateInfo);
        }

        /// <inheritdoc />
        public void InitializeUpload(UpdateInfo updateInfo, string relativeFilePath)
        {
            if (updateInfo == null)
            {
                throw new ArgumentNullException(nameof(updateInfo), "The update Info instance has not been specified.");
            }

            if (string.IsNullOrEmpty(relativeFilePath))
            {
                throw new ArgumentNullException(nameof(relativeFilePath), "The relative path of the file has not been specified.");
            }

            LantedorLogger.LogInformation(WebUpdaterSourceName, string.Format("Preparing the upload of a new file named {0}.", relativeFilePath));

            try
            {
                ValidateUploadPath();

                // GetPathInFolder below rejects a relative path that resolves outside the
                // application's folder, e.g. ..\other.dll.
                var uploadFolder = GetUploadFolder(updateInfo);
                var path = GetPathInFolder(uploadFolder, relativeFilePath);
                var directory = Path.GetDirectoryName(path);

                // Creates intermediate folders for nested relative paths such as bin\x64\a.dll.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Removing an earlier copy means the size that ValidateUpload later checks comes
                // only from the chunks written after this call.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception exception)
            {
                // Logs with the file name, then rethrows the original exception unchanged.
                LantedorLogger.LogError(WebUpdaterSourceName, string.Format("An error occurred while preparing the upload of the file {0}: {1}", relativeFilePath, exception.Message), exception);
                throw;
            }
        }

        /// <inheritdoc />
        public string StartWebUpdaterServer(bool isSecure, Uri portalUrl)
        {
            var updateInfo = new UpdateInfo
            {
                Application = ApplicationType.WebUpdater
            };

            // The Web Updater folder is the extraction target, while the SharpOS folder is where
            // the uploaded archive is looked for.
            var uploadFolder = GetUploadFolder(updateInfo);
            var webUpdaterCacheFolder = GetUploadFolder(new UpdateInfo
            {
                Application = ApplicationType.SharpOS
            });

            // Only the first subfolder of the SharpOS folder is searched, non-recursively, for a
            // name ending in WebUpdater.zip; with no subfolder FirstOrDefault yields null and
            // EnumerateFiles throws ArgumentNullException.
            var extractedZipFolders = Directory.EnumerateDirectories(webUpdaterCacheFolder);
            var webUpdaterZip = Directory.EnumerateFiles(extractedZipFolders.FirstOrDefault(), "*WebUpdater.zip").FirstOrDefault();

            // File.Exists returns false for a null path, so a subfolder without a matching zip
            // ends here.
            if (!File.Exists(webUpdaterZip))
            {
                throw new InvalidOperationException("WebUpdater.zip not found");
            }

            // The folder is cleared first because ExtractToDirectory throws when a file it
            // extracts already exists.
            if (Directory.Exists(uploadFolder))
            {
                Directory.Delete(uploadFolder, true);
            }

            ZipFile.ExtractToDirectory(webUpdaterZip, uploadFolder);

            // The archive must hold Lantedor.WebUpdater.Server.exe at its root, since the path is
            // the extraction folder plus the bare file name.
            var localFile = GetLocalUploadFile(updateInfo, WebUpdaterApplicationName);
            if (!File.Exists(localFile))
            {
                throw new FileNotFoundException("The WebUpdater's file has not been found.");
            }

            // The signature is checked before anything from the archive is run.
            if (!ValidateWebUpdater(localFile))
            {
                throw new InvalidOperationException("The WebUpdater's signature is not valid. It has to be signed by Lantedor.");
            }

            LantedorLogger.LogInformation(WebUpdaterSourceName, string.Format("Starting the WebUpdater server with protocol {0}", isSecure ? "HTTPS" : "HTTP"));

#pragma warning disable S2095
            // Arguments are the scheme word, http or https, then the portal URL in quotes so it
            // stays a single argument.
            var info = new ProcessStartInfo(Path.GetFileName(localFile))
            {
                Arguments = string.Format("{0} \"{1}\"", isSecure ? "https" : "http", portalUrl.ToString()),
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetDirectoryName(localFile)
            };

            // Waits up to 5000 ms: a process that has ended by then counts as a failed start, so a
            // successful call blocks for those five seconds and leaves the server running.
            var process = Process.Start(info);
            if (process.HasExited || process.WaitForExit((int)TimeSpan.FromSeconds(5).TotalMilliseconds))
            {
                throw new InvalidOperationException("The WebUpdater has exited prematurely.");
            }
#pragma warning restore S2095

            // Logs the local URL the server is expected on, built from localhost and
            // WebUpdaterServerName.
            LantedorLogger.LogDebug(WebUpdaterSourceName, string.Format("WebUpdater '{0}' running and serving {1}. Return url={2}", localFile, (isSecure ? "https://" : "http://") + "localhost" + WebUpdaterServerName, portalUrl.ToString()), null);

            return WebUpdaterServerName;
        }

        /// <inheritdoc />
        public void Upload(UpdateInfo updateInfo, string relativeFilePath, long fileSize, byte[] chunk, long offset, int length)
        {
            if (updateInfo == null)
            {
                throw new ArgumentNullException(nameof(updateInfo), "The update Info instance has not been specified.");
            }

            if (string.IsNullOrEmpty(relativeFilePath))
            {
                throw new ArgumentNullException(nameof(relativeFilePath), "The relative path of the file has not been specified.");
            }

            // An empty array is rejected with the same ArgumentNullException as a null one.
            if (chunk == null || chunk.Length == 0)
            {
                throw new ArgumentNullException(nameof(chunk), "The chunk has not been specified.");
            }

            // Rejects a zero length or one larger than the array, since only the first length
            // bytes of chunk are written.
            if (length == 0 || length > chunk.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(length), "The length must be between 1 and the chunk's length.");
            }

            try
            {
                LantedorLogger.LogInformation(WebUpdaterSourceName, string.Format("Uploading {0:N0} bytes for the file named {1} with a size of {2:N0} bytes.", length, relativeFilePath, fileSize));

                // Same confinement to the application's folder as in InitializeUpload.
                var uploadFolder = GetUploadFolder(updateInfo);
                var path = GetPathInFolder(uploadFolder, relativeFilePath);
                var directory = Path.GetDirectoryName(path);

                // Directory.CreateDirectory does nothing when the folder already exists, so every
                // chunk can call it.
                Directory.CreateDirectory(directory);

                using (var stream = FileStreamWithFlush.CreateForAppend(path))
                {
                    // Each chunk goes to its own offset; e.g. a 10,000-byte file sent as
                    // 4,096-byte chunks uses offsets 0, 4,096 and 8,192, the last with length
                    // 1,808.
                    stream.Seek(offset, SeekOrigin.Begin);
                    stream.Write(chunk, 0, length);
                }
            }
            catch (Exception exception)
            {
                LantedorLogger.LogError(WebUpdaterSourceName, string.Format("An error occurred while uploading a chunk of the file {0}: {1}.", relativeFilePath, exception.Message), exception);
                throw;
            }
        }

        /// <inheritdoc />
        public void UploadProductVersion(string productVersion)
        {
            // Writes under m_uploadPath, replacing any earlier version file because append is
            // false.
            var productVersionpath = Path.Combine(m_uploadPath, SharpProductVersionFileName);

            using (StreamWriter writer = new StreamWriterWithFlush(productVersionpath, append: false))
            {
                writer.WriteLine(productVersion);
            }
        }

        /// <inheritdoc />
        public void ValidateUpload(UpdateInfo updateInfo, string relativeFilePath, long fileSize)
        {
            if (updateInfo == null)
            {
                throw new ArgumentNullException(nameof(updateInfo), "The update Info instance has not been specified.");
            }

            if (string.IsNullOrEmpty(relativeFilePath))
            {
                throw new ArgumentNullException(nameof(relativeFilePath), "The relative path of the file has not been specified.");
            }

            // Checks only existence and exact length, e.g. a file expected at 10,000 bytes but
            // holding 8,192 fails with InvalidDataException; the content is not compared.
            var uploadFolder = GetUploadFolder(updateInfo);
            var path = GetPathInFolder(uploadFolder, relativeFilePath);
            var info = new FileInfo(path);

            if (!info.Exists)
            {
                throw new InvalidDataException(string.Format("The uploaded file {0} does not exist.", info.Name));
            }

            if (info.Length != fileSize)
            {
                throw new InvalidDataException(string.Format("The uploaded file {0} has not the expected size. Bytes expected: {1:N0}. Bytes uploaded: {2:N0}.", info.Name, fileSize, info.Length));
            }
        }

        /// <summary>
        /// Finds the path to the LantedorUpdater service.
        /// </summary>
        /// <returns>Path to the service.</returns>
        private static string FindUpdaterServicePath()
        {
            // Stays empty when the key is missing or reading it fails, so callers get an empty
            // path rather than an exception.
            var updaterServicePath = string.Empty;

            try
            {
                using (var updaterServiceKey = Registry.LocalMachine.OpenSubKey(LantedorUpdaterServiceKey))
                {
                    if (updaterServiceKey == null)
                    {
                        Logger.Current.TraceEvent(TraceEventType.Error, 0, "The LantedorUpdater service is not installed on the machine. Key {0} has not been found in the registry.", LantedorUpdaterServiceKey);
                        return updaterServicePath;
                    }

                    // ImagePath may be quoted, so quotes are removed before taking the folder; a
                    // missing ImagePath makes Replace throw, which the catch below turns into an
                    // empty result.
                    updaterServicePath = Path.GetDirectoryName(((string)updaterServiceKey.GetValue("ImagePath")).Replace("\"", string.Empty));
                }
            }
            catch (Exception exception)
            {
                Logger.Current.TraceEvent(TraceEventType.Error, 0, "Unable to find the LantedorUpdater Service path.", exception);
            }

            return updaterServicePath;
        }

        /// <summary>
        /// Gets the file name to use to store information relative to an updated file related to an
        /// application.
        /// </summary>
        /// <param name="updateInfo">Information on the update.</param>
        /// <returns>Path to the file.</returns>
        private static string GetInformationFile(UpdateInfo updateInfo)
        {
            return updateInfo.Application + ".bin";
        }

        /// <summary>
        /// Gets the full path of a file relative to a folder, ensuring it stays inside that folder.
        /// </summary>
        /// <param name="folder">Base folder.</param>
        /// <param name="relativeFilePath">Relative path of the file.</param>
        /// <returns>Full path to the file.</returns>
        private static string GetPathInFolder(string folder, string relativeFilePath)
        {
            // Normalizes the folder and forces exactly one trailing separator so the prefix test
            // matches whole folder names only: a root ending in NoVersion\ does not match
            // NoVersion2\a.dll.
            var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves .. segments, and an absolute relativeFilePath replaces root in
            // Path.Combine, so both are caught by the same test.
            var path = Path.GetFullPath(Path.Combine(root, relativeFilePath));

            // For root C:\Cache\Web Updater\NoVersion\, bin\a.dll resolves inside and passes,
            // while ..\a.dll resolves to C:\Cache\Web Updater\a.dll and throws; case is ignored in
            // the comparison.
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("The relative path of the file must stay inside the upload folder.", nameof(relativeFilePath));
            }

            return path;
        }

        private static bool ValidateWebUpdater(string webUpdaterFilePath)
        {
            // The validator runs in a separate application domain created with the current
            // domain's setup, and the finally block unloads it whether Validate returns or throws.
            var sandboxDomain = AppDomain.CreateDomain("WebUpdater AppDomain", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // Uses the assembly's display name, the form CreateInstanceAndUnwrap expects, to
                // load this same assembly inside the new domain.
                var assemblyPath = Assembly.GetExecutingAssembly().GetName().FullName;
                var typeName = typeof(SignatureValidator).FullName;

                if (string.IsNullOrEmpty(typeName))
                {
                    return false;
                }

                var validator = (SignatureValidator)sandboxDomain.CreateInstanceAndUnwrap(assemblyPath, typeName);

                return validator.Validate(webUpdaterFilePath);
            }
            finally
            {
                AppDomain.Unload(sandboxDomain);
            }
        }

        /// <summary>
        /// Cleans the folder relative to an application.
        /// </summary>
        /// <param name="updateInfo">Information on the application to clean.</param>
        private void CleanApplicationFolder(UpdateInfo updateInfo)
        {
            try
            {
                // An empty relative path makes GetLocalUploadFile return the application folder
                // itself.
                var folder = GetLocalUploadFile(updateInfo, string.Empty);

                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }

                // Recreated empty so that later uploads find the folder in place.
                Directory.CreateDirectory(folder);
            }
            catch (Exception exception)
            {
                LantedorLogger.LogWarning(WebUpdaterSourceName, string.Format("An error occurred while deleting and creating folder to store files for the {0} application: {1}", updateInfo.Application, exception.Message), exception);
            }
        }

        /// <summary>
        /// Gets the path to the file describing the updated file for an application.
        /// </summary>
        /// <param name="updateInfo">Information regarding the update.</param>
        /// <param name="relativeFilePath">Information relative to the relative path of the file.</param>
        /// <returns>Path to the file.</returns>
        private string GetLocalUploadFile(UpdateInfo updateInfo, string relativeFilePath)
        {
            // Unlike GetPathInFolder it neither resolves nor checks the path; its callers pass
            // fixed file names, the application's .bin name or an empty string.
            return Path.Combine(GetUploadFolder(updateInfo), relativeFilePath);
        }

        /// <summary>
        /// Gets the path available for uploading files related to an application.
        /// </summary>
        /// <param name="updateInfo">Information on the application to upload.</param>
        /// <returns>Path to the upload folder.</returns>
        private string GetUploadFolder(UpdateInfo updateInfo)
        {
            // E.g. ApplicationType.SharpOS maps to m_uploadPath\SharpOS\NoVersion; any other type
            // throws NotSupportedException.
            switch (updateInfo.Application)
            {
                case ApplicationType.PlateReaderServer:
                    return Path.Combine(m_uploadPath, "Plate Reader", NoVersionFolder);
                case ApplicationType.UpdaterService:
                    return Path.Combine(m_uploadPath, "Updater Service", NoVersionFolder);
                case ApplicationType.SharpFirmware:
                    return Path.Combine(m_uploadPath, "Sharp Firmware", NoVersionFolder);
                case ApplicationType.SharpOS:
                    return Path.Combine(m_uploadPath, "SharpOS", NoVersionFolder);
                case ApplicationType.WebUpdater:
                    return Path.Combine(m_uploadPath, "Web Updater", NoVersionFolder);
                default:
                    throw new NotSupportedException(string.Format("The following the application can't be updated via the Portal: {0}", updateInfo.Application));
            }
        }

        /// <summary>
        /// Initializes the access to the updater service.
        /// </summary>
        private void InitializeUpdaterHandling()
        {
            // An empty service path still yields relative paths below, e.g. m_uploadPath becomes
            // just Cache.
            var updaterServicePath = FindUpdaterServicePath();

            var configMap = new ExeConfigurationFileMap
            {
                ExeConfigFilename = Path.Combine(updaterServicePath, UpdaterServiceConfigurationFile)
            };
            var configFile = ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None);

            // A missing DataFolder setting and an empty one both fall back to the service folder's
            // Cache.
            if (configFile.AppSettings.Settings[ConfiguredDataFolder] == null)
            {
                m_uploadPath = Path.Combine(updaterServicePath, CacheFolder);
                Logger.Current.TraceEvent(TraceEventType.Information, 0, "The following path will be used by the Portal service to store files downloaded: {0}.", m_uploadPath);
                return;
            }

            var basePath = configFile.AppSettings.Settings[ConfiguredDataFolder].Value;

            if (string.IsNullOrEmpty(basePath))
            {
                m_uploadPath = Path.Combine(updaterServicePath, CacheFolder);
                Logger.Current.TraceEvent(TraceEventType.Information, 0, "The following path will be used by the Portal service to store files downloaded since the configuration does not specify anything: {0}.", m_uploadPath);
                return;
            }

            // Path.Combine throws on characters not allowed in paths; that case leaves
            // m_uploadPath empty so ValidateUploadPath will retry and then refuse uploads.
            try
            {
                m_uploadPath = Path.Combine(basePath, CacheFolder);
                Logger.Current.TraceEvent(TraceEventType.Information, 0, "The following path will be used by the Portal service to store files downloaded as specified by the configuration: {0}.", m_uploadPath);
            }
            catch (Exception exception)
            {
                m_uploadPath = string.Empty;
                Logger.Current.TraceEvent(TraceEventType.Error, 0, "Unable to create the folder for storing downloaded file: {0}. No update will be possible. {1}", exception.Message, exception);
            }
        }

        /// <summary>
        /// Validates the upload path based on the actual paths as identified in properties.
        /// </summary>
        private void ValidateUploadPath()
        {
            // A non-empty root from an earlier lookup is reused as is.
            if (!string.IsNullOrEmpty(m_uploadPath))
            {
                return;
            }

            // Retries the full lookup so a root that failed at construction can still be found
            // later.
            InitializeUpdaterHandling();

            if (!string.IsNullOrEmpty(m_uploadPath))
            {
                return;
            }

            Logger.Current.TraceEvent(TraceEventType.Error, 0, "Path to the LantedorUpdater service has not been found.");
            throw new InvalidOperationException("Path to the LantedorUpdater service has not been found.");
        }
    }
}
