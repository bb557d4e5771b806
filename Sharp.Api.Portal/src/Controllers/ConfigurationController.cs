/*
 * Serves the portal's configuration web API under the "portal" route prefix. GET actions read
 * device state: exposure, region of interest, inputs and relays, installed files, license, GPS,
 * time, logger and extension settings. POST actions change that state. Most actions call the
 * injected plate reader manager, open a short-lived HAL client, or load the user configuration
 * through the injected file system, and most catch exceptions so the caller gets a default value
 * or an error status. Actions that change the configuration save it first and then go through
 * UpdateUserConfigAndRestart, which pushes the serialized configuration to the manager and either
 * reboots the device or restarts the plate reader. Extension actions share GetExtensionSettings
 * and SetExtension, which read and write one serialized string per extension GUID in the user
 * configuration.
 */
using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Entities;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Utils;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Utils.Interface;
using Lantedor.LicensePlateManagement.PlateReader.Certificate;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Lantedor.LicensePlateManagement.PlateReader.Extensions.Ftp;
using Lantedor.LicensePlateManagement.PlateReader.Extensions.Http;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;
using Lantedor.Geometry;
using Lantedor.LicensePlateManagement.Sharp.Common.Models;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Networking;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Positioning;
using Lantedor.Sharp.Hal.Io;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Web.Http;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Diagnostics;
using IllumIDType = Lantedor.Sharp.Hal.Io.CommandManager.IllumIDType;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Controllers
{
    using Logger = Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Diagnostics.Logger;
    /// <summary>
    /// Controller responsible for the configuration of the portal.
    /// </summary>
    [RoutePrefix("portal")]
    public class ConfigurationController : ApiController
    {
        /// <summary>
        /// Decides which signed DLLs InstalledFiles lists, from each DLL's signing certificate; it
        /// is read only there.
        /// </summary>
        private readonly IAssemblyChecker m_checker;
        /// <summary>
        /// Used for every UserConfiguration Load and Save in this controller and for
        /// HardwareConfiguration.Load in GetProperties.
        /// </summary>
        private readonly IFileSystem m_fileSystem;
        private readonly IHardwareConfiguration m_hardwareConfiguration;
        /// <summary>
        /// Main dependency of most actions. It gives access to the plate reader (cameras, exposure,
        /// region of interest, license state, inputs) and to device-level operations such as
        /// restart, reboot, network settings and the LPM protocol.
        /// </summary>
        private readonly IPlateReaderManager m_plateReaderManager;

        /// <summary>
        /// Static, so all controller instances share it. GetProperties fills it on its first call
        /// with the license status name and then reuses it for the life of the process, so a
        /// license file added or removed later is not reflected there. GetLicenseStatus itself
        /// neither reads nor writes it.
        /// </summary>
        private static string s_licenseStatus;

        /// <summary>
        ///     Gets or sets the TCP client used to connect to the console port.
        /// </summary>
        public ITcpClient TcpClient { get; set; }

        /// <summary>
        /// These three paths are read once per controller instance, when it is built, from whatever
        /// hardware abstraction is current at that moment. CuistotDir and SharpHalDir feed
        /// GetInstalledFiles, and SharpImageVersionPath feeds GetSharpImageRevision.
        /// </summary>
        private readonly string CuistotDir = global::Sharp.Hal.Emulator.HardwareAbstractionFactory.Current.Directories.CuistotDir;

        private readonly string SharpHalDir = global::Sharp.Hal.Emulator.HardwareAbstractionFactory.Current.Directories.SharpHalDir;

        private readonly string SharpImageVersionPath = global::Sharp.Hal.Emulator.HardwareAbstractionFactory.Current.Files.SharpImageVersionPath;

        /// <summary>
        ///     Constructor.
        /// </summary>
        /// <param name="plateReaderManager">The plate reader manager.</param>
        /// <param name="fileSystem">The file system.</param>
        /// <param name="checker">The assembly checker.</param>
        /// <param name="hardwareConfiguration">Information about the hardware.</param>
        public ConfigurationController(
            IPlateReaderManager plateReaderManager, 
            IFileSystem fileSystem, 
            IAssemblyChecker checker,
            IHardwareConfiguration hardwareConfiguration)
        {
            // Dependencies are stored as given, without checks; each action reads them only when
            // it runs.
            m_plateReaderManager = plateReaderManager;
            m_fileSystem = fileSystem;
            m_checker = checker;
            m_hardwareConfiguration = hardwareConfiguration;
        }
        
        /// <summary>
        /// Route to web method to retrieve the list of firmware versions of hardware components.
        /// </summary>
        /// <returns></returns>
        [Route("componentfirmwareversions")]
        public Sharp.Common.Objects.PlateReader.Interface.ComponentFirmwareVersion[] GetComponentFirmwareVersions()
        {
            // Passes straight through to the plate reader. This action has no try block, so an
            // exception from the plate reader goes to the Web API pipeline instead of being logged
            // here.
            return m_plateReaderManager.PlateReader.GetComponentFirmwareVersions();
        }

        /// <summary>
        /// Route to web method to retrieve default exposure profile defined in configuration.
        /// Returns HttpResponseMessage instead of CameraExposureSettings object to support 304 Not Modified code
        /// </summary>
        [HttpGet]
        [Route("exposuresettings/defaults")]
        public HttpResponseMessage GetDefaultExposureConfiguration(string cameraName)
        {
            try
            {
                // The response is 200 with the settings as body when the plate reader returns a
                // profile, and 404 with no body when it returns null. Any exception is logged with
                // its full text and becomes 500 with no body.
                var cameraExposureSettings = m_plateReaderManager.PlateReader.GetDefaultExposureConfiguration(cameraName);
                return cameraExposureSettings != null ? Request.CreateResponse(HttpStatusCode.OK, cameraExposureSettings) : new HttpResponseMessage( HttpStatusCode.NotFound );
             }
            catch (Exception ex)
            {
                Diagnostics.Logger.Current.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, ex.ToString());
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);

            }
        }

        /// <summary>
        /// Route to web method to retrieve exposure capabilities.
        /// </summary>
        [Route("exposurecapabilities")]
        public ExposureCapabilities GetExposureCapabilities(string cameraName)
        {
            try
            {
                // Raw capabilities are wrapped in the portal's ExposureCapabilities type. When the
                // plate reader returns null, or throws, the action falls through to return null.
                var cameraCapabilities = m_plateReaderManager.PlateReader.GetExposureCapabilities(cameraName);

                if (cameraCapabilities != null)
                    return new ExposureCapabilities(cameraCapabilities);
            }
            catch (Exception ex)
            {
                TraceMyEvent(System.Diagnostics.TraceEventType.Error, 0, "GetExposureCapabilities failed. {0}", ex);
            }

            return null;
        }

        /// <summary>
        /// Route to web method to retrieve possible modes of the exposure profiles.
        /// </summary>
        [Route("exposuremodes")]
        public List<ExposureMode> GetExposureModes()
        {
            List<ExposureMode> exposureModeList = new List<ExposureMode>();
            try
            {
                // Enum.GetValues yields every declared value, ordered by underlying value, so the
                // list always matches the enum itself and needs no change when a mode is added.
                foreach (var exposureMode in Enum.GetValues(typeof(ExposureMode)))
                {
                    exposureModeList.Add((ExposureMode)exposureMode);
                }
            }
            catch (Exception ex)
            {
                TraceMyEvent(System.Diagnostics.TraceEventType.Error, 0, "GetExtensionList failed. {0}", ex);
            }

            return exposureModeList;
        }
        
        /// <summary>
        /// Route to web method to retrieve the list of possible extensions.
        /// </summary>
        [Route("extensions")]
        public List<Extension> GetExtensionList()
        {
            try
            {
                // ToList builds a new list on each call, so a caller cannot alter the shared
                // collection through the result. Null is returned only when reading the collection
                // throws.
                return SharpExtensions.UserSelectableExtensions.ToList();
            }
            catch (Exception ex)
            {
                TraceMyEvent(System.Diagnostics.TraceEventType.Error, 0, "GetExtensionList failed. {0}", ex);
            }

            return null;
        }

        /// <summary>
        /// Gets file transfer certificate.
        /// </summary>
        /// <returns>Thumbprint of the file transfer certificate.</returns>
        [Route("filetransfercertificate")]
        public HttpResponseMessage GetFileTransferCertificate()
        {
            string fingerprint = string.Empty;
            try
            {
                CertificateManager manager = new CertificateManager();
                var fileTransferCertificate = manager.GetCertificate( CertificateType.FileTransfer, false );

                // With no certificate of the file-transfer type the answer is 404. Otherwise the
                // body is the certificate thumbprint as plain text with status 200.
                if ( fileTransferCertificate == null )
                {
                    return new HttpResponseMessage(HttpStatusCode.NotFound);
                }

                fingerprint = fileTransferCertificate.Thumbprint;
                return new HttpResponseMessage(HttpStatusCode.OK) {Content = new StringContent(fingerprint)};
            }
            catch (Exception e)
            {
                TraceMyEvent(System.Diagnostics.TraceEventType.Error, 0,
                    "Cannot retrieve file transfer certificate. {0}", e);
                // An HTTP reason phrase must stay on one line, so only the text before the first
                // newline is kept. Example: the message "Access denied" + newline + "Details"
                // gives the reason phrase "Access denied". A message with no newline, where
                // IndexOf gives -1, is used whole.
                int ind = e.Message.IndexOf(Environment.NewLine, StringComparison.Ordinal) > 0
                    ? e.Message.IndexOf(Environment.NewLine, StringComparison.Ordinal)
                    : e.Message.Length;
                return new HttpResponseMessage(HttpStatusCode.InternalServerError){ReasonPhrase = e.Message.Substring(0, ind)};
            }
        }

        /// <summary>
        /// Gets the settings of the FTP extension.
        /// </summary>
        /// <param name="guid">The GUID of the extension.</param>
        /// <returns>The settings.</returns>
        [Route("ftpextensionsettings")]
        public FtpExtensionSettings GetFtpExtensionSettings(System.Guid guid)
        {
            // The type's static Deserialize is passed as the converter. GetExtensionSettings
            // supplies default settings when the entry is missing, empty or unreadable, so this
            // action never returns null.
            return GetExtensionSettings(guid, FtpExtensionSettings.Deserialize);
        }

        /// <summary>
        /// Gets the GPS coordinates.
        /// </summary>
        [Route("gpscoordinates")]
        public GpsCoordinates GetGpsCoordinates()
        {
            try
            {
                // Live coordinates from the plate reader take priority. The configured Longitude
                // and Latitude are only a fallback when the plate reader has none.
                var gpsCoordinates = m_plateReaderManager.PlateReader.CurrentGpsCoords;

                if (gpsCoordinates != null)
                {
                    return new GpsCoordinates { X = gpsCoordinates.Location.X, Y = gpsCoordinates.Location.Y };
                }

                AppConfigManagerCustom.Reload(); //Make sure we have the last version of the config file.
                // Both values must be present and parse as invariant-culture floats, otherwise the
                // method returns null. Example: Longitude "-73.56" and Latitude "45.50" give X =
                // -73.56 and Y = 45.50. "45,50" fails, because the invariant culture uses the
                // period as the decimal separator.
                var xLongval = AppConfigManagerCustom.GetSectionValue("Longitude");
                var yLatval = AppConfigManagerCustom.GetSectionValue("Latitude");

                if (
                    !(string.IsNullOrEmpty(xLongval) || string.IsNullOrEmpty(yLatval)) &&
                    double.TryParse(xLongval, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double x) &&
                    double.TryParse(yLatval, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double y))
                {
                    // Configured coordinates are returned as parsed, with no range check on
                    // longitude or latitude.
                    return new GpsCoordinates { X = x, Y = y };
                }
            }
            catch (Exception e)
            {
                TraceMyEvent(System.Diagnostics.TraceEventType.Error, 0, "GetGpsCoordinates error: {0}", e);
            }

            // Null means neither source had usable values or an error occurred along the way.
            return null;
        }

        /// <summary>
        /// Gets the settings of the HTTP extension.
        /// </summary>
        /// <param name="guid">The GUID of the extension.</param>
        /// <returns>The settings.</returns>
        [Route("httpextensionsettings")]
        public HttpExtensionSettings GetHttpExtensionSettings(System.Guid guid)
        {
            // Same flow as the FTP getter, with the HTTP settings type's Deserialize as the
            // converter.
            return GetExtensionSettings(guid, HttpExtensionSettings.Deserialize);
        }
        

        /// <summary>
        /// Gets the Illuminator type that is installed.
        /// </summary>
        /// <returns></returns>
        [Route("illuminatorrangetype")]
        public IlluminatorRangeType GetIlluminatorRangeType()
        {
            //Default is None, there is no Illuminator installed.
            IlluminatorRangeType value = IlluminatorRangeType.Unspecified;
            try
            {
                // This value is overwritten inside the using block. If connecting throws, control
                // goes straight to the catch and the result stays Unspecified.
                var illumId = IllumIDType.IllumID_NoIllum;
                // The HAL client is disposed as soon as the ID is read, so the connection is held
                // only for that single read.
                using (var client = Lantedor.Sharp.Hal.Factory.HalClientFactory.CreateAndConnect())
                {
                    illumId = client.IllumId;
                }
                // An ID not listed in any case leaves the result at Unspecified, the same outcome
                // as the two explicitly unsupported IDs.
                switch (illumId)
                {
                    //Long Range Illuminator
                    case IllumIDType.IllumID_Modul900:
                    case IllumIDType.IllumID_ModulA901:
                    case IllumIDType.IllumID_ModulB9:
                    case IllumIDType.IllumID_Modul900TEK:
                    value = IlluminatorRangeType.LongRange;
                    break;
                    //Short range illuminator
                    case IllumIDType.IllumID_Modul750V2:
                    case IllumIDType.IllumID_Modul750V3:
                    case IllumIDType.IllumID_Modul760:
                    case IllumIDType.IllumID_Modul950TS:
                        value = IlluminatorRangeType.StandardRange;
                        break;
                    //Unsupported illuminators
                    case IllumIDType.IllumID_NoIllum:
                    case IllumIDType.IllumID_ModulC:
                    value = IlluminatorRangeType.Unspecified;
                    break;
                }
            }
            catch (Exception ex)
            {
                TraceMyEvent(System.Diagnostics.TraceEventType.Error, 0, "Unable to get the type of the installed illuminator .", ex);
            }

            return value;
        }

        /// <summary>
        /// Gets the state of inputs.
        /// </summary>
        /// <returns>A dictionary with the name as a key and states as values.</returns>
        [Route("inputs")]
        public Dictionary<string, bool> GetInputStates()
        {
            // Starts empty, so every failure path still returns a dictionary, possibly empty or
            // partly filled, and never null.
            Dictionary<string, bool> inputStates = new Dictionary<string, bool>();
            try
            {
                string[] inputNames;
                using (var client = Lantedor.Sharp.Hal.Factory.HalClientFactory.CreateAndConnect())
                {
                    // Input names come from the HAL and states come from the plate reader; the two
                    // arrays are matched only by index.
                    inputNames = client.GetAuxInputNames();
                }

                if (inputNames != null)
                {
                    foreach (var input in inputNames)
                    {
                        // Every name is first set to false, so a name keeps false when the plate
                        // reader returns null or a shorter state array. A duplicate name makes Add
                        // throw; the catch then returns the entries added so far.
                        inputStates.Add(input, false);
                    }

                    bool[] states = m_plateReaderManager.PlateReader.GetInputPinStates();
                    if (states != null)
                    {
                        for (int i = 0; i < inputNames.Length; i++)
                        {
                            // Example: names [A, B, C] with states [true] give A = true, B = false
                            // and C = false. Extra states beyond the names are ignored.
                            inputStates[inputNames[i]] = i < states.Length ? states[i] : false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceMyEvent(System.Diagnostics.TraceEventType.Error, 0, "Cannot retrieve outputs. {0}", ex);
            }

            // The same dictionary is returned on success and on failure; callers cannot tell a
            // read error from inputs that are all off.
            return inputStates;
        }

        /// <summary>
        /// Gets the list of files installed.
        /// </summary>
        /// <returns>List of installed files.</returns>
        [Route("installedfiles")]
        public IEnumerable<FileVersion> GetInstalledFiles()
        {
            List<FileVersion> versions = new List<FileVersion>();

            // The base directory and the HAL directory are always listed, even when missing,
            // because InstalledFiles then yields one "???" entry. The Cuistot directory is added
            // only when it exists. InstalledFiles is lazy, so its directory scans actually run
            // inside AddRange.
            versions.AddRange(InstalledFiles(AppDomain.CurrentDomain.BaseDirectory));
            versions.AddRange(InstalledFiles(SharpHalDir));

            if (Directory.Exists(CuistotDir))
            {
                versions.AddRange(InstalledFiles(CuistotDir));
            }
            
            return versions;
        }

        /// <summary>
        ///     Route to web method to retrieve the context dependant options for LPR/OCR options.
        /// </summary>
        /// <param name="context">The LPR context.</param>
        [Route("contextDependentOptions")]
        public ContextDependentOptions GetContextDependentOptions(string context)
        {
            // No exception handling here; the manager's result, or its exception, goes straight to
            // the caller.
            return this.m_plateReaderManager.GetContextDependentOptions(context);
        }

        /// <summary>
        /// Get the current context for the user confirmation when creating billing counting
        /// </summary>
        [Route("isuserconfirmationrequired")]
        public bool GetIsUserConfirmationRequired()
        {
            // Delegates to DiagnosticZip; the controller keeps no state of its own about the
            // confirmation.
            return DiagnosticZip.NeedUserConfirmation();
        }

        /// <summary>
        /// Gets the license status.
        /// </summary>
        /// <returns>Status of the license.</returns>
        [Route("licencestatus")]
        public LicenseStatus GetLicenseStatus()
        {
            var status = LicenseStatus.Unknown;

            try
            {
                // Only the presence of a license file is checked here; the bytes RetrieveLicense
                // reads are not used, and validity comes from the plate reader. No file gives
                // Missing, and a file gives Invalid unless IsLicenseValid is true. Any exception
                // leaves Unknown and logs only the message.
                if (RetrieveLicense(out string licensePath, out byte[] data))
                {
                    status = LicenseStatus.Invalid;
                    if (m_plateReaderManager.PlateReader.IsLicenseValid)
                        status = LicenseStatus.Valid;
                }
                else
                {
                    status = LicenseStatus.Missing;
                }
            }
            catch (Exception ex)
            {
                TraceMyEvent(System.Diagnostics.TraceEventType.Error, 0, "Could not verify the license. {0}", ex.Message);
            }

            return status;
        }

        /// <summary>
        /// Gets the logger configuration.
        /// </summary>
        /// <returns>The logger configuration.</returns>
        [Route("loggerconfig")]
        public SyslogConfiguration GetLoggerConfiguration()
        {
            try
            {
                // Load errors are logged with the full exception, and the action then returns null
                // instead of a configuration.
                var loggerConfiguration = SyslogConfiguration.Load();
                return loggerConfiguration;
            }
            catch (Exception ex)
            {
                Diagnostics.Logger.Current.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, "Failed to get logger configuration: {0}", ex);
            }

            return null;
        }

        /// <summary>
        /// Gets the list of LPR context in the current directory.
        /// </summary>
        [Route("lprcontexts")]
        public List<string> GetLprContexts()
        {
            // Starts empty; every exit returns this list, possibly empty, and never null.
            List<string> contexts = new List<string>();

            try
            {
                var gripContextsDir = global::Sharp.Hal.Emulator.HardwareAbstractionFactory.Current.Directories.GripContextsDir;
                // A relative contexts directory is resolved against the application base
                // directory, so the result does not depend on the process's current directory. A
                // rooted setting is used as is.
                var path = Path.IsPathRooted(gripContextsDir) ? gripContextsDir : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, gripContextsDir);
                if (!Directory.Exists(path))
                {
                    TraceMyEvent(System.Diagnostics.TraceEventType.Warning, 0, "Could not find LPR configuration path '{0}'", path);
                    // A missing directory is logged as a warning, not an error, and yields an
                    // empty list.
                    return contexts;
                }

                // Only files directly in the directory are read; subfolders are not searched.
                var files = Directory.GetFiles(path);
                if (!files.Any())
                {
                    TraceMyEvent(System.Diagnostics.TraceEventType.Warning, 0, "Could not find any LPR context in path '{0}'", path);
                    return contexts;
                }

                foreach (var file in files)
                {
                    //Managing the use case QUALAZO-1360 : "0 - " prefix is added dynamically in the api and shall not be seen by the user.
                    var fileName = Path.GetFileNameWithoutExtension(file);
                    // Files whose names contain "INVISIBLE" in any letter case are left out of the
                    // list.
                    if (fileName != null && !fileName.ToUpper().Contains("INVISIBLE"))
                    {
                        // Everything up to and including the first space is removed. Example: "12
                        // Standard" becomes "Standard". A name with no space is kept whole,
                        // because IndexOf returns -1 and the substring then starts at 0.
                        fileName = fileName.Substring(fileName.IndexOf(" ", StringComparison.InvariantCulture) + 1);
                        contexts.Add(fileName);
                    }
                }
            }
            catch (Exception ex)
            {
                TraceMyEvent(System.Diagnostics.TraceEventType.Error, 0, "Cannot retrieve LPR contexts. {0}", ex);
            }

            return contexts;
        }

        /// <summary>
        /// Gets the state of the outputs.
        /// </summary>
        /// <returns></returns>
        [Route("outputs")]
        public Dictionary<string, bool> GetOutputStates()
        {
            // Starts empty, so a HAL failure still returns a dictionary that holds whatever was
            // added before the error.
            Dictionary<string, bool> outputStates = new Dictionary<string, bool>();
            try
            {
                string[] outputsNames;
                bool[] rawStates;
                // Relay names and states are both read within one HAL connection, which is closed
                // before the dictionary is built.
                using (var client = Lantedor.Sharp.Hal.Factory.HalClientFactory.CreateAndConnect())
                {
                    outputsNames = client.GetRelaysNames();
                    rawStates = client.GetRelays();
                }

                if (outputsNames != null)
                {
                    // Names and relay states are matched by index, and a name without a matching
                    // state is reported as false. Example: names [R1, R2] with states [true] give
                    // R1 = true and R2 = false.
                    for (uint i = 0; i < outputsNames.Length; i++)
                    {
                        var state = i < rawStates.Length ? rawStates[i] : false;
                        outputStates.Add(outputsNames[i], state);
                    }
                }
            }
            catch (Exception ex)
            {
                TraceMyEvent(System.Diagnostics.TraceEventType.Error, 0, "Cannot retrieve outputs. {0}", ex);
            }

            return outputStates;
        }

        /// <summary>
        /// Gets the settings of the Patroller extension.
        /// </summary>
        /// <param name="guid">The GUID of the extension.</param>
        /// <returns>The settings.</returns>
        [Route("patrollerextensionsettings")]
        public PatrollerExtensionSettings GetPatrollerExtensionSettings(System.Guid guid)
        {
            // Same getter flow as for FTP and HTTP, using the Patroller settings type's
            // Deserialize.
            return GetExtensionSettings(guid, PatrollerExtensionSettings.Deserialize);
        }

        /// <summary>
        /// Route to web method to test if device is still connected.
        /// </summary>
        /// <returns></returns>
        [Route("ping")]
        public HttpResponseMessage GetPing()
        {
            // Fixed body "ping" with status 200. Nothing on the device is queried, so the answer
            // only shows that the API responds.
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("ping") };
        }

        /// <summary>
        /// Gets sharp properties information.
        /// </summary>
        /// <returns>Sharp properties.</returns>
        [Route("properties")]
        public SharpProperties GetProperties()
        {
            // The returned object is never null. When the hardware configuration file is missing
            // it comes back with default values, and an exception midway leaves only the fields
            // set before it.
            var properties = new SharpProperties();

            try
            {
                if (File.Exists(HardwareConfiguration.DefaultFilePath))
                {
                    var hardwareConfiguration = HardwareConfiguration.Load(m_fileSystem);
                    properties.SerialNumber = hardwareConfiguration.SerialNumber;
                    properties.Name = Environment.MachineName;
                    // The license status is computed once per process through the static cache.
                    // The "G" format stores the enum member name, for example "Valid".
                    properties.License = s_licenseStatus ?? (s_licenseStatus = GetLicenseStatus().ToString("G"));
                    properties.Type = hardwareConfiguration.SharpType.ToString("G");
                    // Image revision, inputs and relays reuse this controller's own actions, each
                    // of which already catches and logs its own errors and returns an empty value
                    // on failure.
                    properties.Image = GetSharpImageRevision();
                    properties.Version = ResourcesController.GetAssemblyFileVersion();
                    properties.Cameras = GetCamerasDescriptions(m_plateReaderManager.PlateReader);
                    properties.IsIts = hardwareConfiguration.IsIts();
                    properties.Inputs = GetInputStates();
                    properties.Relays = GetOutputStates();
                    properties.Illuminator = $"{hardwareConfiguration.IlluminatorWavelength} nm, {hardwareConfiguration.IlluminatorType}";
                    // Only the first group returned by GetLocalIPAddressInformations is used. From
                    // it, the first IPv4 address and all IPv6 addresses are taken. If no group is
                    // returned, First throws and the catch keeps the fields already set.
                    var ips = Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Networking.Network.GetLocalIPAddressInformations().First().ToArray();
                    properties.IPv4Address = ips.FirstOrDefault(x => x.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString();
                    properties.IPv6Addresses = ips.Where(y => y.Address.AddressFamily == AddressFamily.InterNetworkV6).Select(y => y.Address.ToString()).ToList();
                    properties.MacAddress = Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Networking.Network.GetMacAddress();
                }
            }
            catch (Exception ex)
            {
                TraceMyEvent(System.Diagnostics.TraceEventType.Error, 0, "Cannot retrieve sharp properties. {0}", ex);
            }

            return properties;
        }

        /// <summary>
        ///     Route to web method to retrieve the region of interest.
        /// </summary>
        /// <param name="lprCameraName">Name of the camera for the LPR context.</param>
        [Route("regionofinterest")]
        public IHttpActionResult GetRegionOfInterest(string lprCameraName)
        {
            try
            {
                // A name is accepted if it is a camera key, or if it splits on '-' into exactly
                // two parts and the first part is a camera key. Example: "Lpr1-2" passes when
                // "Lpr1" is a camera, while "Lpr1-2-3" and an unknown "X" get 400. The full
                // original name, not its first part, is then passed on.
                if (!m_plateReaderManager.PlateReader.CamerasFromName.ContainsKey(lprCameraName))
                {
                    string[] splitCameraName = lprCameraName.Split('-');
                    if (splitCameraName.Length != 2 ||
                        !m_plateReaderManager.PlateReader.CamerasFromName.ContainsKey(splitCameraName[0]))
                    {
                        return BadRequest("Invalid camera name");
                    }
                }

                int imageWidth;
                int imageHeight;
                // The plate reader returns the image size through out parameters so the portal can
                // scale the points. A null coordinate list leaves Coordinates unset in the result.
                var coordinates = m_plateReaderManager.PlateReader.GetRegionOfInterest(lprCameraName, out imageWidth, out imageHeight);
                var result = new RegionOfInterest { ImageHeight = imageHeight, ImageWidth = imageWidth };

                if (coordinates != null)
                    result.Coordinates = coordinates.Select(p => new Point2D(p.X, p.Y)).ToList();

                return Ok(result);
            }
            catch (Exception ex)
            {
                TraceMyEvent(System.Diagnostics.TraceEventType.Error, 0, "GetRegionOfInterest failed {0}", ex);
                // Any exception, including one from the plate reader, is logged and becomes 500.
                return InternalServerError();
            }
        }

        /// <summary>
        /// Resolve the hostname ip address or returns ipv6 if localhost
        /// </summary>
        /// <returns>ipv4 address otherwise ipv6 address</returns>
        [Route("resolvehostname")]
        public string[] GetResolveHostName(string hostname)
        {
            try
            {
                // Each lookup is logged at Verbose level, followed by a summary of the addresses
                // found, or an Information entry when none remain.
                TraceMyEvent(System.Diagnostics.TraceEventType.Verbose, 0, "Resolving hostname '{0}'...", hostname);
                // IPv6 link-local results are dropped, so a host that resolves only to such
                // addresses yields an empty array.
                var ipAddresses = System.Net.Dns.GetHostAddresses(hostname).Where(x => !x.IsIPv6LinkLocal).ToArray();
                if (ipAddresses.Length == 0)
                {
                    TraceMyEvent(System.Diagnostics.TraceEventType.Information, 0, "Resolved hostname '{0}' to zero entry.", hostname);
                }
                else
                {
                    TraceMyEvent(System.Diagnostics.TraceEventType.Verbose, 0, "Resolved hostname '{0}' to {1} entries ({2}).", hostname, ipAddresses.Length, string.Join(",  ", Array.ConvertAll(ipAddresses, x => x.ToString())));
                }

                // Every path returns an array and never null: a host that cannot be found
                // (SocketException) and any other failure both give an empty array.
                return Array.ConvertAll(ipAddresses, x => x.ToString());
            }
            catch (SocketException)
            {
                TraceMyEvent(System.Diagnostics.TraceEventType.Information, 0, "Resolved hostname '{0}' to no entry (host not found).", hostname);
                return new string[0];
            }
            catch (Exception ex)
            {
                TraceMyEvent(System.Diagnostics.TraceEventType.Error, 0, "Could not resolve hostname '{0}'. {1}", hostname, ex);
                return new string[0];
            }
        }

        /// <summary>
        /// Gets the settings of the Security Center extension.
        /// </summary>
        /// <param name="guid">The GUID of the extension.</param>
        /// <returns>The settings.</returns>
        [Route("securitycenterextensionsettings")]
        public SecurityCenterExtensionSettings GetSecurityCenterExtensionSettings(System.Guid guid)
        {
            // Same getter flow as for the other extension types, using this settings type's
            // Deserialize.
            return GetExtensionSettings(guid, SecurityCenterExtensionSettings.Deserialize);
        }

        /// <summary>
        /// Gets the image revision of the device.
        /// </summary>
        /// <returns>Return the version string.</returns>
        [Route("sharpimagerevision")]
        public string GetSharpImageRevision()
        {
            try
            {
                // A missing file gives an empty string, as does a read error. Otherwise the whole
                // file content is returned with surrounding whitespace and line breaks trimmed.
                if (File.Exists(SharpImageVersionPath))
                {
                    return File.ReadAllText(SharpImageVersionPath).Trim();
                }
            }
            catch (Exception ex)
            {
                TraceMyEvent(System.Diagnostics.TraceEventType.Error, 0, "Could not retrieve Image Revision information. {0}", ex);
            }

            return string.Empty;
        }

        /// <summary>
        /// Get the current time on Sharp.
        /// </summary>
        [Route("time")]
        public DateTime GetTime()
        {
            // Reads the device time through TimeManagement and returns it unchanged.
            return TimeManagement.GetSharpTime();
        }

        /// <summary>
        /// Tries to connect on specific port to specific address
        /// </summary>
        /// <param name="address"></param>
        /// <param name="port"></param>
        [Route("tryconnectiontoport")]
        public string GetTryConnectionToPort(string address, int port)
        {
            try
            {
                // Relies on the TcpClient property, which the constructor does not set; it must be
                // assigned before this action runs.
                TraceMyEvent(System.Diagnostics.TraceEventType.Information, 0, $"TryConnectionToPort called {address} {port}");
                // IPAddress.Parse accepts only a literal address, not a host name. Only
                // SocketException is turned into a status string here; any other exception leaves
                // the method.
                System.Net.IPAddress ip = System.Net.IPAddress.Parse(address);
                TcpClient.TryConnect(ip, port);
                TraceMyEvent(System.Diagnostics.TraceEventType.Information, 0, $"TryConnectionToPort success!");
                return "OK";
            }
            catch (SocketException e)
            {
                TraceMyEvent(System.Diagnostics.TraceEventType.Error, 0, $"Could not get valid TCP connection.");
                // These two socket error codes map to "CLOSED" and "FAILURE". Any other socket
                // error returns its message prefixed with "Error ".
                if (e.ErrorCode == 10061)
                    return "CLOSED";
                if (e.ErrorCode == 10060)
                    return "FAILURE";

                return $"Error {e.Message}";
            }
        }

        /// <summary>
        /// Provides necessary information for side-loader
        /// </summary>
        /// <returns></returns>
        [Route("uploadtoclouddetails")]
        public Dictionary<string, string> GetUploadToCloudDetails()
        {
            return m_plateReaderManager.UploadToCloudDetails;
        }

        /// <summary>
        /// Route to web method to retrieve the possible options for video format.
        /// </summary>
        [Route("videoformats")]
        public List<VideoFormat> GetVideoFormats()
        {
            // Same enumeration approach as GetExposureModes, applied to VideoFormat, so the list
            // always follows the enum's declared values.
            List<VideoFormat> videoFormatList = new List<VideoFormat>();
            try
            {
                foreach (var videoFormat in Enum.GetValues(typeof(VideoFormat)))
                {
                    videoFormatList.Add((VideoFormat)videoFormat);
                }
            }
            catch (Exception ex)
            {
                TraceMyEvent(System.Diagnostics.TraceEventType.Error, 0, "GetExtensionList failed. {0}", ex);
            }

            return videoFormatList;
        }

        /// <summary>
        ///     Route to web method to set the dual-lane configuration of the provided LPR
        ///     camera.
        /// </summary>
        [HttpPost]
        [Route("duallaneconfig")]
        public IHttpActionResult PostDualLaneConfiguration(string lprCameraName, DualLaneSettings dualLaneSettings)
        {
            try
            {
                // Unlike the region-of-interest actions, only an exact camera key is accepted
                // here; a name in the split "camera-part" form gets 400.
                if (!m_plateReaderManager.PlateReader.CamerasFromName.ContainsKey(lprCameraName))
                {
                    return BadRequest("Invalid camera name");
                }

                // Success answers 204 with no body, and any exception from the manager becomes 500
                // after logging.
                m_plateReaderManager.SetDualLaneConfiguration(lprCameraName, dualLaneSettings);
            }
            catch (Exception ex)
            {
                TraceMyEvent(System.Diagnostics.TraceEventType.Error, 0, "PostDualLaneConfiguration failed. {0}", ex);
                return InternalServerError();
            }
            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Route to web method to send the exposure configuration to
        /// configuration service.
        /// </summary>
        /// <param name="cameraExposureSettings"></param>
        [HttpPost]
        [Route("exposureconfig")]
        public void PostExposureConfiguration(string cameraName, CameraExposureSettings cameraExposureSettings)
        {
            try
            {
                // Errors are only logged. As a void action it answers success to the caller even
                // when the plate reader rejects the setting.
                m_plateReaderManager.PlateReader.SetExposureConfiguration(cameraName, cameraExposureSettings);
            }
            catch (Exception ex)
            {
                TraceMyEvent(System.Diagnostics.TraceEventType.Error, 0, "PostExposureCustomConfiguration failed. {0}", ex);
            }
        }

        /// <summary>
        /// Sets the FTP extension settings.
        /// </summary>
        /// <param name="settings">The new settings</param>
        /// <param name="guid">The GUID of the extension</param>
        [HttpPost]
        [Route("ftpextensionsettings")]
        public IHttpActionResult PostFtpExtensionSettings([FromBody] FtpExtensionSettings settings, System.Guid guid)
        {
            // SetExtension saves these settings, makes this GUID the current extension and
            // restarts the plate reader without a reboot.
            return SetExtension(settings, guid, ExtensionType.FTP);
        }

        /// <summary>
        /// Sends a simulated Ftp upload to Security Center.
        /// </summary>
        /// <param name="settings">Ftp extension settings.</param>
        [HttpPost]
        [Route("ftpsample")]
        public bool PostFtpSample([FromBody] FtpExtensionSettings settings)
        {
            // A null body returns false without calling the simulator. Exceptions from the
            // simulator are not caught here.
            return settings != null && PlateReaderFtpExtension.SimulateUpload(settings);
        }

        /// <summary>
        /// Tests FTP extension connection.
        /// </summary>
        /// <param name="settings">Ftp extension settings.</param>
        [HttpPost]
        [Route("ftptest")]
        public bool PostFtpTestConnection([FromBody] FtpExtensionSettings settings)
        {
            try
            {
                // Any exception is logged at Information level with its message only, and is
                // reported to the caller as false.
                return PlateReaderFtpExtension.TestConnection(settings);
            }
            catch (Exception ex)
            {
                TraceMyEvent(System.Diagnostics.TraceEventType.Information, 0, "PostFtpTestConnection failed. {0}", ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Sets the HTTP extension settings.
        /// </summary>
        /// <param name="settings">The new settings.</param>
        /// <param name="guid">The GUID of the extension.</param>
        [HttpPost]
        [Route("httpextensionsettings")]
        public IHttpActionResult PostHttpExtensionSettings([FromBody] HttpExtensionSettings settings, System.Guid guid)
        {
            return SetExtension(settings, guid, ExtensionType.HTTP);
        }

        /// <summary>
        /// Sends a simulated HTTP upload to Security Center.
        /// </summary>
        /// <param name="settings">HTTP extension settings.</param>
        [HttpPost]
        [Route("httpsample")]
        public async Task<bool> PostHttpSample([FromBody] HttpExtensionSettings settings)
        {
            // Null settings short-circuit to false. Exceptions from the simulated upload are not
            // caught in this method.
            if (settings == null)
                return false;

            // The answer reflects only the HTTP status of the simulated upload: any 2xx status
            // gives true.
            var response = await PlateReaderHttpExtension.SimulateUpload(settings);
            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// Sets the logger configuration.
        /// </summary>
        /// <param name="configuration">The new logger configuration.</param>
        /// <returns>OK or Bad request response.</returns>
        [HttpPost]
        [Route("loggerconfig")]
        public HttpResponseMessage PostLoggerConfiguration([FromBody] SyslogConfiguration configuration)
        {
            try
            {
                Diagnostics.Logger.Current.TraceEvent(System.Diagnostics.TraceEventType.Information, 0, "New logger configuration has been received. Starting the update process.");

                // Validation runs in a fixed order before anything is saved: empty server,
                // unparseable server, port outside 1 to 65535, then an IPv6 address used with UDP.
                // Each failure gives 400 and leaves the stored configuration untouched.
                if (string.IsNullOrEmpty(configuration.Server))
                {
                    Diagnostics.Logger.Current.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, "Failed to set logger configuration: Server parameter is null or empty");
                    return Request.CreateResponse(HttpStatusCode.BadRequest);
                }

                //Validate that the server is an IP address with a port.
                bool isIpConform = true;
                System.Net.IPEndPoint ipPoint = null;
                // ParseIPEndPoint reports bad input by throwing, so that exception is swallowed
                // and turned into the isIpConform flag.
                try { ipPoint = Lantedor.LicensePlateManagement.Logger.IPendpointHelper.ParseIPEndPoint(configuration.Server); } catch (Exception) { isIpConform = false; }

                if (!isIpConform)
                {
                    Diagnostics.Logger.Current.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, "Failed to set logger configuration: Server parameter is not conform ({0})", configuration.Server);
                    return Request.CreateResponse(HttpStatusCode.BadRequest);
                }
                else if (ipPoint == null || (ipPoint.Port < 1 || ipPoint.Port > 65535))
                {
                    Diagnostics.Logger.Current.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, "Failed to set logger configuration: Port parameter is not conform ({0})", configuration.Server);
                    return Request.CreateResponse(HttpStatusCode.BadRequest);
                }
                else if (ipPoint.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && configuration.NetworkProtocol == "UDP")
                {
                    Diagnostics.Logger.Current.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, "Failed to set logger configuration: IPv6 Server parameter is cannot be used with UDP ({0})", configuration.Server);
                    return Request.CreateResponse(HttpStatusCode.BadRequest);
                }

                //Save the configuration in the local folder
                configuration.Save();

                // The configuration is saved before it is applied. A configuration the logger
                // rejects is therefore still stored, and the action still answers 200, logging
                // only a warning.
                if (Lantedor.LicensePlateManagement.Logger.Log.ConfigureLogger(configuration))
                    Diagnostics.Logger.Current.TraceEvent(System.Diagnostics.TraceEventType.Information, 0, (configuration.IsEnabled ? "Syslog is now enabled." : "Syslog is now disabled."));
                else
                    Diagnostics.Logger.Current.TraceEvent(System.Diagnostics.TraceEventType.Warning, 0, "Failed to configure syslog, verify the configuration.");

                return Request.CreateResponse(HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                Diagnostics.Logger.Current.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, "Failed to set logger configuration: {0}", ex);
                // Failures in saving or applying reach this catch and give 500; earlier validation
                // failures never get here.
                return Request.CreateResponse(HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Sets the none extension as the current extension.
        /// </summary>
        [HttpPost]
        [Route("noneextension")]
        public IHttpActionResult PostNoneExtension()
        {
            // No settings are written for the none extension. SetExtension accepts null settings
            // only together with ExtensionType.None.
            return SetExtension<IExtensionSettings>(null, SharpExtensions.NoneExtension.Guid, ExtensionType.None);
        }

        /// <summary>
        /// Tests NTP time synchronization connection.
        /// </summary>
        /// <param name="ntpServer">NTP server to test.</param>
        [HttpPost]
        [Route("ntptest")]
        public bool PostNtpTestConnection([FromBody] string ntpServer)
        {
            try
            {
                // This sends an ICMP echo with a 5000 ms timeout, so it shows only that the host
                // answers ping, not that it serves NTP. A host that does not answer ping gives
                // false.
                Ping testPing = new Ping();
                PingReply pingReply = testPing.Send(ntpServer, 5000);
                return pingReply.Status == IPStatus.Success;
            }
            catch (Exception ex)
            {
                TraceMyEvent(System.Diagnostics.TraceEventType.Information, 0, "PostNtpTestConnection failed. {0}", ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Sets the Patroller extension settings.
        /// </summary>
        /// <param name="settings">The new settings</param>
        /// <param name="guid">The GUID of the extension</param>
        [HttpPost]
        [Route("patrollerextensionsettings")]
        public IHttpActionResult PostPatrollerExtensionSettings([FromBody] PatrollerExtensionSettings settings, System.Guid guid)
        {
            // Same flow as the other extension setters: the settings are stored for every
            // extension of this type, then the plate reader restarts.
            return SetExtension(settings, guid, ExtensionType.Patroller);
        }

        /// <summary>
        ///     Route to web method to set the region of interest for the provided LPR
        ///     camera.
        /// </summary>
        [HttpPost]
        [Route("regionofinterest")]
        public IHttpActionResult PostRegionOfInterest(string lprCameraName, [FromBody] Point2D[] coordinates, int imageWidth, int imageHeight)
        {
            try
            {
                // Same name check as GetRegionOfInterest: an exact camera key, or two
                // '-'-separated parts whose first part is a key.
                if (!m_plateReaderManager.PlateReader.CamerasFromName.ContainsKey(lprCameraName))
                {
                    string[] splitCameraName = lprCameraName.Split('-');
                    if (splitCameraName.Length != 2 ||
                        !m_plateReaderManager.PlateReader.CamerasFromName.ContainsKey(splitCameraName[0]))
                    {
                        return BadRequest("Invalid camera name");
                    }
                }

                // Coordinates and image size are passed through unchanged. The reset action calls
                // this with null and zero sizes to clear the region.
                m_plateReaderManager.PlateReader.SetRegionOfInterest(lprCameraName, coordinates, imageWidth, imageHeight);
            }
            catch (Exception ex)
            {
                TraceMyEvent(System.Diagnostics.TraceEventType.Error, 0, "SetRegionOfInterest failed: {0}", ex);
                return InternalServerError();
            }
            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Route to web method to reset the user configuration.
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [Route("reset")]
        public HttpResponseMessage PostResetUserConfiguration([FromBody] bool resetNetwork)
        {
            try
            {
                TraceMyEvent(System.Diagnostics.TraceEventType.Information, 0, "Starting the reset configuration operation");

                // Starts from the factory defaults and carries over selected parts of the current
                // configuration before saving.
                var defaultConfig = UserConfiguration.Default;
                var config = UserConfiguration.Load(m_fileSystem);

                // Stop LPM Protocol in case we had it enabled.
                if (m_plateReaderManager.LpmProtocolStatus != null)
                {
                    // LPM protocol is turned off before anything is reset; a null status is what
                    // this code treats as not running.
                    m_plateReaderManager.DisableLpmProtocol();
                }

                // The active portal certificate thumbprint survives the reset, so the portal keeps
                // using the same certificate.
                defaultConfig.PortalSecurityConfiguration.ActiveCertificateThumbprint = config.PortalSecurityConfiguration.ActiveCertificateThumbprint;
                
                // The need to reboot is decided from the configuration being replaced. A reboot
                // follows when it was in Patroller reading mode or had vehicle speed estimation
                // on; otherwise only the plate reader restarts.
                var needsReboot = config.ReadModeConfiguration.ReadingMode == ReadingMode.Patroller ||
                                  config.EstimateVehicleSpeed;

                if (resetNetwork)
                {
                    var networkSettings = NetworkSettings.ConvertToNetworkSettings(defaultConfig.NetworkConfiguration);
                    // Default network settings are applied to the host only when they differ from
                    // the current ones, and before the file is saved. If applying fails, the
                    // action answers 405 and the configuration file is left unchanged.
                    if (!config.NetworkConfiguration.Equals(defaultConfig.NetworkConfiguration))
                    {
                        TraceMyEvent(System.Diagnostics.TraceEventType.Information, 0, "Network settings have changed. Must apply them to local host now.");
                        if (!m_plateReaderManager.NetworkSettingsManager.ApplyNetworkSettings(networkSettings, false))
                        {
                            // 405 here means the network settings manager reported that the new
                            // settings could not be applied.
                            return Request.CreateResponse(HttpStatusCode.MethodNotAllowed);
                        }
                    }
                }
                else
                {
                    // Without a network reset, the current network section replaces the default
                    // one, so the device keeps its addresses.
                    defaultConfig.NetworkConfiguration = config.NetworkConfiguration;
                }

                // Saved only after the network step has succeeded or been skipped.
                defaultConfig.Save(m_fileSystem);

                //Remove Password info
                try
                {
                    // A failure to delete the password is only logged as a warning, and the reset
                    // continues.
                    Sharp.Common.Utilities.Security.PasswordManagement.DeletePassword();
                }
                catch(Sharp.Common.Utilities.Security.PasswordManagement.PasswordManagementException ex)
                {
                    TraceMyEvent(System.Diagnostics.TraceEventType.Warning, 0, "Failed to reset the password to factory default: {0}", ex);
                }

                //Remove Log Configuration
                var loggerConfg = new SyslogConfiguration();
                // A new SyslogConfiguration is saved and then applied, replacing the previous
                // logger settings. If the logger cannot be configured, only a warning is logged.
                loggerConfg.Save();
                if (!Lantedor.LicensePlateManagement.Logger.Log.ConfigureLogger(loggerConfg))
                {
                    TraceMyEvent(System.Diagnostics.TraceEventType.Warning, 0, "Failed to configure syslog while resetting to factory default.");
                }
                
                //Remove the PRIX Settings
                var lprCameraName = m_plateReaderManager.PlateReader.GetLprCameraNameFromId(1);
                // The region of interest of the LPR camera with ID 1 is cleared by passing null
                // coordinates and zero sizes. Stored LPR calibrations are then flushed.
                m_plateReaderManager.PlateReader.SetRegionOfInterest(lprCameraName, null, 0, 0);
                m_plateReaderManager.PlateReader.FlushLprCalibrations();

                // Last step: pushes the defaults to the manager, then reboots or restarts as
                // decided from the replaced configuration.
                UpdateUserConfigAndRestart(m_plateReaderManager, defaultConfig, needsReboot);
                return Request.CreateResponse(HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                TraceMyEvent(System.Diagnostics.TraceEventType.Error, 0, "Failed to reset configuration: {0}", ex);
                return Request.CreateResponse(HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Route to web method to restart vehicle detection calibration.
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [Route("vehicleDetection/restartcalibration")]
        public HttpResponseMessage PostRestartVehicleDetectionCalibration()
        {
            try
            {
                // Get Vehicle Detection manager.
                var vehicleDetection = m_plateReaderManager.PlateReader.GetVehicleDetectionManager();
                
                // A null manager means vehicle detection is not available, which is answered with
                // 405 rather than an error.
                if (vehicleDetection != null)
                {
                    vehicleDetection.TriggerRecalibration();
                    return Request.CreateResponse(HttpStatusCode.OK);
                }

                return Request.CreateResponse(HttpStatusCode.MethodNotAllowed);
            }
            catch (Exception ex)
            {
                TraceMyEvent(System.Diagnostics.TraceEventType.Error, 0, "Failed to set restart vehicle detection calibration: {0}", ex);
                // Exceptions from getting the manager or from triggering recalibration both become
                // 500.
                return Request.CreateResponse(HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Sets the Security Center plugin settings.
        /// </summary>
        /// <param name="settings">The new settings</param>
        /// <param name="guid">The GUID of the extension</param>
        [HttpPost]
        [Route("securitycenterextensionsettings")]
        public IHttpActionResult PostSecurityCenterExtensionSettings([FromBody] SecurityCenterExtensionSettings settings, System.Guid guid)
        {
            // Same flow as the other extension setters, keyed by this extension type.
            return SetExtension(settings, guid, ExtensionType.SecurityCenter);
        }

        /// <summary>
        /// Route to web method to acknowledge the exclusion settings.
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [Route("settings")]
        public async Task<bool> PostSettings()
        {
            try
            {
                // The body is the raw bytes of a settings archive, read as a whole.
                var data = await Request.Content.ReadAsByteArrayAsync();
                
                // An empty or missing body logs an error and throws. The method's own catch
                // handles that exception, so the caller receives false.
                if (data == null || !data.Any())
                {
                    TraceMyEvent(System.Diagnostics.TraceEventType.Error, 0, "Settings update Failed: Settings invalid.");
                    throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.BadRequest)
                    { Content = new StringContent("Settings invalid.") });
                }

                TraceMyEvent(System.Diagnostics.TraceEventType.Information, 0, "New settings have been received. Starting the update process.");

                // Loaded before the import so that the protected sections can be compared with the
                // imported file and restored afterwards.
                var config = UserConfiguration.Load(m_fileSystem);

                // Only files whose names are in the supported settings list are taken from the
                // archive.
                var zipSetting = new ZipSettings(KnownSettings.SupportedSettings.Select(f => f.FileName).ToList());
                var settingFiles = zipSetting.ExtractSettings(data);

                var isSuccess = SettingsImporter.OverrideSettings(settingFiles);

                // If the importer reports failure, the method returns false before anything is
                // saved or restarted.
                if (!isSuccess)
                    return false;

                var needsReboot = false;
                // Reloaded after the import, so this object holds the imported configuration.
                var desiredServerSettings = UserConfiguration.Load(m_fileSystem);
                // Three sections are protected: network, portal security and vehicle detection.
                // Each one the import changed is copied back from the previous configuration,
                // which also marks the file to be rewritten.
                if (!config.NetworkConfiguration.Equals(desiredServerSettings.NetworkConfiguration))
                {
                    TraceMyEvent(System.Diagnostics.TraceEventType.Information, 0, "Imported network settings are always ignored. Current settings won't be modified.");
                    config.NetworkConfiguration.CopyTo(desiredServerSettings.NetworkConfiguration);
                    // CopyTo writes the previous values into the imported configuration object,
                    // overwriting what the archive brought.
                    needsReboot = true;
                }

                if (!config.PortalSecurityConfiguration.Equals(desiredServerSettings.PortalSecurityConfiguration))
                {
                    config.PortalSecurityConfiguration.CopyTo(desiredServerSettings.PortalSecurityConfiguration);
                    needsReboot = true;
                }

                if (!config.VehicleDetectionConfiguration.Equals(desiredServerSettings.VehicleDetectionConfiguration))
                {
                    TraceMyEvent(System.Diagnostics.TraceEventType.Information, 0, "Imported vehicule detection settings are always ignored. Current settings won't be modified.");
                    config.VehicleDetectionConfiguration.CopyTo(desiredServerSettings.VehicleDetectionConfiguration);
                    // When vehicle detection had to be restored and the import selected Patroller
                    // reading mode, the previous reading mode is restored as well.
                    if (desiredServerSettings.ReadModeConfiguration.ReadingMode == ReadingMode.Patroller)
                    {
                        desiredServerSettings.ReadModeConfiguration.ReadingMode = config.ReadModeConfiguration.ReadingMode;
                    }
                    needsReboot = true;
                }
                
                if(needsReboot)
                {                    
                    // The file is rewritten only when a protected section was restored; otherwise
                    // the file written by the importer is kept.
                    desiredServerSettings.Save(m_fileSystem);
                }

                // A reboot follows only when the network type differs between the previous and the
                // saved configuration; otherwise only the plate reader restarts. needsReboot
                // controls saving here, not rebooting.
                if (!config.NetworkConfiguration.NetworkType.Equals(desiredServerSettings.NetworkConfiguration.NetworkType))
                {
                    m_plateReaderManager.Reboot(ClientApplicationType.Portal);
                }
                else
                {
                    m_plateReaderManager.RestartPlateReader();
                }
                
                // true is returned once the restart or reboot has been requested.
                return true;
            }
            catch (Exception ex)
            {
                TraceMyEvent(System.Diagnostics.TraceEventType.Error, 0, "Unable to copy the new settings: {0}", ex);
            }
            finally
            {
                // Logged on every exit, including the early false return and the error path.
                TraceMyEvent(System.Diagnostics.TraceEventType.Information, 0, "Update process is completed.");
            }
            return false;
        }


        /// <summary>
        /// Tests Syslog extension connection.
        /// </summary>
        /// <param name="settings">SyslogConfiguration</param>
        [HttpPost]
        [Route("syslogtest")]
        public bool PostSyslogTestConnection([FromBody] SyslogConfiguration settings)
        {
            try
            {
                // A disabled configuration is not tested and gives false.
                if (settings.IsEnabled)
                {
                    // Errors from parsing the server string reach the outer catch and give false.
                    System.Net.IPEndPoint endPoint = Lantedor.LicensePlateManagement.Logger.IPendpointHelper.ParseIPEndPoint(settings.Server);

                    switch (settings.NetworkProtocol)
                    {
                        case "TCP":
                            try
                            {
                                //Unfortunately the syslog over tcp doesn't return any packet if it successfully received a packet.
                                //If there is nothing on the other side (no listener), it return an exception.
                                System.Net.Sockets.TcpClient clientTcp = new System.Net.Sockets.TcpClient(endPoint.AddressFamily);
                                // TCP succeeds as soon as the connection is accepted. No syslog
                                // message is sent.
                                clientTcp.Connect(endPoint);
                                clientTcp.Close();
                                clientTcp.Dispose();

                                return true;
                            }
                            catch (Exception ex)
                            {
                                TraceMyEvent(System.Diagnostics.TraceEventType.Information, 0, "Test {0} connection could not connect UDP to {1}:{2}. {3}", settings.NetworkProtocol, endPoint.Address, endPoint.Port, ex.Message);
                            }
                            break;

                        case "UDP":
                            using (System.Net.Sockets.UdpClient clientUdp = new System.Net.Sockets.UdpClient())
                            {
                                try
                                {
                                    var loopback = new IPEndPoint(IPAddress.Loopback, endPoint.Port);
                                    // UDP has no handshake, so a one-byte datagram is sent and a
                                    // reply awaited for up to 3000 ms. A timeout counts as success
                                    // because nothing reported the port closed; any other socket
                                    // error gives false.
                                    clientUdp.Connect(endPoint);
                                    clientUdp.Send(new byte[1], 1); // Data does not matter, just need datagram to be sent to target endpoint
                                    clientUdp.Client.ReceiveTimeout = 3000;
                                    // Blocks until a datagram arrives or the timeout set just
                                    // before it expires. A received reply also gives true.
                                    clientUdp.Receive(ref loopback);

                                    //Packet was forwarded by the host but not received by our listener.
                                    return true;
                                }
                                catch (SocketException ex)
                                {
                                    // A timeout is the expected result when a listener accepts the
                                    // datagram without answering.
                                    if (ex.SocketErrorCode == SocketError.TimedOut)
                                        return true;
                                    TraceMyEvent(System.Diagnostics.TraceEventType.Information, 0, "Test {0} connection could not connect UDP to {1}:{2}. {3}", settings.NetworkProtocol, endPoint.Address, endPoint.Port, ex.Message);
                                }
                                catch (Exception ex)
                                {
                                    TraceMyEvent(System.Diagnostics.TraceEventType.Information, 0, "Test {0} connection could not connect UDP to {1}:{2}. {3}", settings.NetworkProtocol, endPoint.Address, endPoint.Port, ex.Message);
                                }
                                finally
                                {
                                    clientUdp.Close();
                                    clientUdp.Dispose();
                                }
                            }

                            break;

                        default:
                            // Protocols other than "TCP" and "UDP", compared case-sensitively, are
                            // not tested and give false.
                            break;
                    }

                }
            }
            catch (Exception ex)
            {
                TraceMyEvent(System.Diagnostics.TraceEventType.Information, 0, "PostSyslogTestConnection failed. {0}", ex);
            }

            return false;
        }

        /// <summary>
        /// Set the time on the Sharp.
        /// </summary>
        /// <param name="newTime">The time to set.</param>
        [HttpPost]
        [Route("time")]
        public void PostTime([FromUri] DateTime newTime)
        {
            try
            {
                // Errors are logged, and the void action still answers success to the caller.
                TimeManagement.SetSharpTime(newTime);
            }
            catch (Exception ex)
            {
                TraceMyEvent(System.Diagnostics.TraceEventType.Error, 0, "Failed to set time: {0}", ex);
            }
        }

        /// <summary>
        /// Route to web method to set the user configuration.
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [Route("userconfig")]
        public HttpResponseMessage PostUserConfiguration([FromBody] UserConfiguration userConfiguration)
        {
            try
            {
                bool needsReboot = false;
                TraceMyEvent(System.Diagnostics.TraceEventType.Information, 0, "New user configuration has been received. Starting the update process.");

                // The current configuration is loaded before saving so each section can be
                // compared with the new one.
                var currentConfig = UserConfiguration.Load(m_fileSystem);

                if (!currentConfig.NetworkConfiguration.Equals(userConfiguration.NetworkConfiguration))
                {
                    TraceMyEvent(System.Diagnostics.TraceEventType.Information, 0, "Network settings have changed. Must apply them to local host.");

                    // Temporary fix; See QUALAZO-399: Portal API crash during IP settings save resulting in wrong adress settings
                    // We should not need to stop the streaming, but for now applying new IP addresses break the API interface
                    m_plateReaderManager.H264Unit?.Stop();

                    var networkSettings = NetworkSettings.ConvertToNetworkSettings(userConfiguration.NetworkConfiguration);

                    // The IPv4 address and subnet mask are checked together before anything is
                    // applied. A bad pair gives 400 and nothing is saved, although streaming has
                    // already been stopped.
                    if (!Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Networking.Network.IsValidIpV4AndSubnetMaskCombination(networkSettings.IpAddress, networkSettings.SubnetMask))
                    {
                        TraceMyEvent(System.Diagnostics.TraceEventType.Error, 0, "The IP address is invalid with respect to the subnet mask.");
                        return Request.CreateResponse(HttpStatusCode.BadRequest);
                    }

                    // Network settings are applied to the host before the configuration file is
                    // saved. If applying fails, the action answers 405 and the file is unchanged.
                    if (!m_plateReaderManager.NetworkSettingsManager.ApplyNetworkSettings(networkSettings, false))
                    {
                        return Request.CreateResponse(HttpStatusCode.MethodNotAllowed);
                    }
                }

                // From here on the new configuration is stored, so later early returns still leave
                // it saved.
                userConfiguration.Save(m_fileSystem);

                // Check if HTTPS has been enabled.
                if (!currentConfig.PortalSecurityConfiguration.UseHttps.Equals(userConfiguration.PortalSecurityConfiguration.UseHttps)
                    || !string.Equals(currentConfig.PortalSecurityConfiguration.ActiveCertificateThumbprint, userConfiguration.PortalSecurityConfiguration.ActiveCertificateThumbprint, StringComparison.InvariantCultureIgnoreCase))
                {
                    // A change of HTTPS use, or of the certificate thumbprint compared without
                    // regard to case, notifies the manager and forces a reboot.
                    m_plateReaderManager.TriggerCertificateThumbprintChanged(userConfiguration.PortalSecurityConfiguration.ActiveCertificateThumbprint);
                    needsReboot = true;
                }

                // A change of RTSP encoding also forces a reboot.
                if (!currentConfig.RtspEncoding.Equals(userConfiguration.RtspEncoding))
                {
                    needsReboot = true;
                }

                //Check if the NTP settings has changed. (If we simply change the "NtpServers", there is no need to reboot the PR).
                if (!currentConfig.TimeSyncSettings.Equals(userConfiguration.TimeSyncSettings))
                {
                    //Always update synchronization manually even if we reboot after, that could control other settings (Exposure) which requires this information to be refreshed.
                    //If we enable Auto-synchronization with NTP, we should update time now. Otherwise wait for a reboot
                    if ((userConfiguration.TimeSyncSettings.TimeSyncMode == TimeSyncMode.Auto && currentConfig.TimeSyncSettings.TimeSyncMode == TimeSyncMode.Auto)
                        || (userConfiguration.TimeSyncSettings.TimeSyncMode == TimeSyncMode.Auto && currentConfig.TimeSyncSettings.TimeSyncMode == TimeSyncMode.Disabled)
                        || (userConfiguration.TimeSyncSettings.TimeSyncMode == TimeSyncMode.Disabled && currentConfig.TimeSyncSettings.TimeSyncMode == TimeSyncMode.Auto))
                    {
                        // When the time sync mode stays Auto, or switches between Auto and
                        // Disabled, the time server is set up at once and the action returns 200
                        // here. UpdateUserConfigAndRestart is not called, so neither a restart nor
                        // a reboot follows from this request. Other time-setting changes fall
                        // through to the normal restart.
                        TraceMyEvent(System.Diagnostics.TraceEventType.Information, 0, "Time synchronization settings have changed to use NTP. Time will be synchronized now.");
                        m_plateReaderManager.SetupTimeServer(userConfiguration.TimeSyncSettings);
                        return Request.CreateResponse(HttpStatusCode.OK);
                    }
                }

                // Pushes the saved configuration, then reboots or restarts the plate reader
                // according to needsReboot.
                UpdateUserConfigAndRestart(m_plateReaderManager, userConfiguration, needsReboot);
                return Request.CreateResponse(HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                TraceMyEvent(System.Diagnostics.TraceEventType.Error, 0, "Failed to set user configuration: {0}", ex);
                return Request.CreateResponse(HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Shared by the reset, user configuration and extension actions. The caller must already
        /// have saved the configuration; this sends its serialized form to the manager and then
        /// either reboots the device for the portal client or restarts only the plate reader,
        /// depending on needsReboot, which is false by default.
        /// </summary>
        internal static void UpdateUserConfigAndRestart(IPlateReaderManager plateReaderManager, UserConfiguration userConfiguration, bool needsReboot = false)
        {
            plateReaderManager.UpdateUserConfiguration(userConfiguration.Serialize());
            if (needsReboot)
            {
                plateReaderManager.Reboot(ClientApplicationType.Portal);
            }
            else
            {
                plateReaderManager.RestartPlateReader();
            }
        }

        private static List<string> GetCamerasDescriptions(IPlateReader plateReader)
        {
            var camerasDescription = new List<string>();
            // A null plate reader or camera list gives an empty list, and a camera with no
            // description is shown as "-", so there is one entry per camera name.
            var cameraNames = plateReader?.CameraNames;
            if (cameraNames != null)
            {
                foreach (var camName in cameraNames)
                {
                    camerasDescription.Add(plateReader.GetCameraDescription(camName) ?? "-");
                }
            }
            return camerasDescription;
        }

        private static bool IsInTranscriptFolder(string filePath)
        {
            // Case-sensitive substring test on the whole directory path, so any path containing
            // "Transcripts" is excluded. Example: "C:\App\Transcripts\x.dll" and
            // "C:\App\OldTranscripts\y.dll" both return true. A path with no directory part
            // returns false.
            string dir = Path.GetDirectoryName(filePath);
            return dir != null && dir.Contains("Transcripts");
        }

        private static bool RetrieveLicense(out string filename, out byte[] data)
        {
            // Three license locations are tried in this fixed order, and the first existing file
            // wins.
            string licenseWithSubsection = global::Sharp.Hal.Emulator.HardwareAbstractionFactory.Current.Files.LicenseV2Path;
            string configLicensePath = global::Sharp.Hal.Emulator.HardwareAbstractionFactory.Current.Files.NewLicensePath;
            string legacyLicensePath = global::Sharp.Hal.Emulator.HardwareAbstractionFactory.Current.Files.OldLicensePath;

            filename = null;
            data = null;

            if (File.Exists(licenseWithSubsection))
            {
                filename = licenseWithSubsection;
            }
            else if (File.Exists(configLicensePath))
            {
                filename = configLicensePath;
            }
            else if (File.Exists(legacyLicensePath))
            {
                filename = legacyLicensePath;
            }

            // Existence is checked again just before the whole file is read into data.
            if (filename != null && File.Exists(filename))
            {
                data = File.ReadAllBytes(filename);
                return true;
            }

            // filename is reset to null, so a failed lookup never returns a path, even when a file
            // disappeared between the two existence checks.
            TraceMyEvent(System.Diagnostics.TraceEventType.Warning, 0, "Could not extract license", null);
            filename = null;
            return false;
        }

        /// <summary>
        /// Forwards to the portal's current logger; format and args follow the usual composite
        /// format rules.
        /// </summary>
        private static void TraceMyEvent(System.Diagnostics.TraceEventType eventType, int id, string format, params object[] args)
        {
            Diagnostics.Logger.Current.TraceEvent(eventType, id, format, args);
        }

        private T GetExtensionSettings<T>(Guid guid, Func<string, T> deserializeMethod) where T : IExtensionSettings, new()
        {
            try
            {
                var userConfiguration = UserConfiguration.Load(m_fileSystem);

                // A missing or empty entry for the GUID gives new default settings. So do a null
                // result from the deserializer and any exception, so callers always get a non-null
                // object.
                if (!userConfiguration.Extension.ContainsKey(guid) || string.IsNullOrEmpty(userConfiguration.Extension[guid]))
                {
                    return new T();
                }

                // The deserializer receives the stored string exactly as SetExtension serialized
                // it.
                var settings = deserializeMethod.Invoke(userConfiguration.Extension[guid]);
                if (settings != null)
                {
                    return settings;
                }
            }
            catch (Exception ex)
            {
                TraceMyEvent(System.Diagnostics.TraceEventType.Error, 0, "GetExtensionSettings for {0} failed. {1}", typeof(T), ex);
            }

            return new T();
        }

        /// <summary>
        /// Lazy iterator: nothing is read until the caller enumerates it. Executables are listed
        /// before DLLs, and both are searched in all subdirectories.
        /// </summary>
        private IEnumerable<FileVersion> InstalledFiles(string path)
        {
            // If the directory doesn't exist the file is not installed
            if (!Directory.Exists(path))
            {
                // A missing directory yields one entry named after the path with version "???", so
                // the gap still shows in the list.
                yield return new FileVersion { Name = path, Version = "???" };
                yield break;
            }

            foreach (var exeFile in Directory.GetFiles(path, "*.exe", SearchOption.AllDirectories))
            {
                // Executables in transcript folders are skipped; every other executable is listed
                // without a signature check.
                if (IsInTranscriptFolder(exeFile))
                    continue;

                // Names drop their first two characters, so with a drive path such as
                // "C:\App\x.exe" the name becomes "\App\x.exe". Version is the file's version
                // resource and can be null.
                yield return new FileVersion
                {
                    Name = exeFile.Substring(2),
                    Version = System.Diagnostics.FileVersionInfo.GetVersionInfo(exeFile).FileVersion
                };
            }

            foreach (var dllFile in Directory.GetFiles(path, "*.dll", SearchOption.AllDirectories))
            {
                try
                {
                    // A DLL is skipped when it is in a transcript folder or when the checker does
                    // not retain its signing certificate. CreateFromSignedFile throws for an
                    // unsigned file; that exception is swallowed and the DLL is listed.
                    if (IsInTranscriptFolder(dllFile) || !m_checker.ShouldBeRetained(System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(dllFile)))
                        continue;
                }
                catch (Exception)
                {
                    // not a signed file
                }

                yield return new FileVersion
                {
                    Name = dllFile.Substring(2),
                    Version = System.Diagnostics.FileVersionInfo.GetVersionInfo(dllFile).FileVersion
                };
            }
        }

        private IHttpActionResult SetExtension<T>(T settings, System.Guid guid, ExtensionType extensionType) where T : IExtensionSettings
        {
            try
            {
                var userConfiguration = UserConfiguration.Load(m_fileSystem);
                // The GUID becomes the current extension whatever the settings are.
                userConfiguration.CurrentExtension = guid;

                // Stop LPM Protocol and read time using Sharp.
                if (m_plateReaderManager.LpmProtocolStatus != null)
                {
                    // Switching extension turns off the LPM protocol, and a time mode of Demo is
                    // then replaced by Realtime. Other time modes are kept.
                    m_plateReaderManager.DisableLpmProtocol();
                    if (userConfiguration.TimeSyncSettings.TimeSyncMode == TimeSyncMode.Demo)
                    {
                        userConfiguration.TimeSyncSettings.TimeSyncMode = TimeSyncMode.Realtime;
                    }
                }

                if (settings != null)
                {
                    var serializedData = settings.Serialize();
                    // The same serialized string is stored under every user-selectable extension
                    // of the requested type, not only under guid, and missing entries are added.
                    // Example: two FTP extensions both receive the new FTP settings.
                    foreach (var extension in SharpExtensions.UserSelectableExtensions.Where(x => x.Type == extensionType))
                    {
                        if (userConfiguration.Extension.ContainsKey(extension.Guid))
                        {
                            userConfiguration.Extension[extension.Guid] = serializedData;
                        }
                        else
                        {
                            userConfiguration.Extension.Add(extension.Guid, serializedData);
                        }
                    }
                }
                else if (extensionType != ExtensionType.None)
                {
                    // Null settings are allowed only for ExtensionType.None. Otherwise this
                    // exception goes to the catch below and the action answers 500.
                    throw new Org.BouncyCastle.Security.InvalidParameterException($"Settings cannot be null with extensionType: {extensionType.ToString()}");
                }

                userConfiguration.Save(m_fileSystem);
                // The configuration is saved first, then pushed to the manager with a restart and
                // never a reboot. Success answers 204.
                UpdateUserConfigAndRestart(m_plateReaderManager, userConfiguration, false);
            }
            catch (Exception ex)
            {
                // The log names the runtime settings type, or nothing when settings is null,
                // followed by the full exception.
                TraceMyEvent(System.Diagnostics.TraceEventType.Error, 0, $"SetExtension {settings?.GetType()} failed. {ex}");
                return InternalServerError();
            }

            return StatusCode(HttpStatusCode.NoContent);
        }
    }
}
