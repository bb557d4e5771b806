/*
 * Brings the plate reader unit into service and takes it down again, driven by the Windows service
 * manager. OnStart queues StartService on a pool thread, which runs fixed numbered steps in order:
 * firewall rules and IP settings, driver and cloud upload certificates, hardware configuration, an
 * Autofac container that yields the plate reader manager, user configuration, the HAL client and
 * its GPIO thread, and finally the HTTPS web app. The static configuration fields are shared with
 * the GPIO worker, and a volatile flag lets startup wait for that worker. OnStop and OnShutdown
 * both go through StopService, which disposes what startup created and releases anyone blocked in
 * WaitForExit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using QualaZo.Common.Objects.PlateReader.Interface;
using QualaZo.LPR.Interface;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Entities;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Lantedor.LicensePlateManagement.PlateReader.Extensions.UploadToCloud;
using Lantedor.LicensePlateManagement.PlateReader.HardwareServices;
using Lantedor.LicensePlateManagement.PlateReader.WebService.Hosting;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.IO;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Networking;
using Lantedor.Sharp.Hal;
using static Lantedor.Sharp.Hal.Client;
using Lantedor.Sharp.Hal.Factory;
using Sharp.Hal.Emulator;

namespace Lantedor.LicensePlateManagement.PlateReader
{
    /// <summary>
    /// Windows service whose startup work runs off the service manager's thread and whose stop path
    /// tolerates a startup that never finished.
    /// </summary>
    public class PlateReaderService : ServiceBase
    {
        private readonly global::Sharp.Interfaces.ICertificateManager m_certificateManager;
        private readonly IFileSystem m_fileSystem;
        /// <summary>
        /// Only assigned near the end of a successful start, so it is still null if startup failed
        /// earlier; StopService uses a null-conditional dispose for that reason.
        /// </summary>
        private IWebApp m_webApp;

        public const string SourceName = "Plate Reader";
        public const string SourceNameVerbose = "Plate Reader (Verbose)";

        /// <summary>
        /// Static so that the static GPIO worker can read it; it is assigned in step 3 and must be
        /// set before the container is built or any HAL work starts.
        /// </summary>
        private static HardwareConfiguration s_hardwareConfiguration;
        /// <summary>
        /// Volatile because the GPIO worker writes it on a pool thread while StartService polls it
        /// in a loop; without volatile the loop might never see the change.
        /// </summary>
        private static volatile bool s_isGpioCompleted;
        /// <summary>
        /// Loaded in step 4 and read later by the GPIO worker for the covert mode value, so
        /// LoadUserConfiguration has to run before that worker is queued.
        /// </summary>
        private static UserConfiguration s_userConfiguration;
        private static bool s_waitForDebugger;

        private IPlateReaderManager PlateReaderManager { get; set; }

        /// <summary>
        /// Auto-reset, so each Set releases a single WaitForExit caller and then the event resets
        /// itself.
        /// </summary>
        private readonly AutoResetEvent m_exitApplicationEvent = new AutoResetEvent(false);

        /// <summary>
        /// The file system and certificate manager given here are the same instances later
        /// registered in the container, so resolved components share them.
        /// </summary>
        public PlateReaderService(bool waitForDebugger, IFileSystem fileSystem, global::Sharp.Interfaces.ICertificateManager certificateManager)
        {
            m_fileSystem = fileSystem;
            m_certificateManager = certificateManager;

            // the mode must be initialized before calling InitializeComponent().
            s_waitForDebugger = waitForDebugger;

            InitializeComponent();

            // Registers only the verbose log source here, since every other message in this class
            // is written under SourceName.
            Log.RegisterSourceIfNecessary(SourceNameVerbose, false);
        }

        private static void OnConfigurationServiceFaulted(object sender, EventArgs e)
        {
            Log.LogWarning(SourceName, "Configuration service has faulted. Restarting");
        }

        /// <summary>
        /// Starts the service.
        /// </summary>
        public void StartService()
        {
            // When the flag is set, this can hold startup for up to a minute before anything else
            // runs.
            CheckIfDebuggerRequired();

            Log.LogInformation(SourceName, "---------- PlateReader service is starting. ----------");
            Log.LogInformation(SourceName, $"Running on '{HardwareAbstractionFactory.Current.Kind}' platform.");

            // Firewall rules and network settings come first because the certificate steps below
            // depend on the state InitializeIpSettings leaves behind.
            InitializeEnvironment();
            InitializeIpSettings();

            Log.LogInformation(SourceName, "STEP 2. SETTING CERTIFICATES (if necessary)");

            // This has to be done after the hard drive is unlocked (see InitializeIpSettings)
            Log.LogInformation(SourceName, "Fixing certificates on disk as pfx");
            m_certificateManager.FixCertificateExportOnDisk();

            // Certificate failures are caught and logged here so they never stop the rest of
            // startup; the service carries on without the driver certificate.
            try
            {
                // The certificate is looked up in the store first, and install is attempted only
                // when it is missing.
                var driverCert = m_certificateManager.GetCertificate(CertificateType.Driver, true);
                if (driverCert == null)
                {
                    Log.LogInformation(SourceName, "Driver certificate not found in store, will try to install it.");

                    // After adding the certificate, it is looked up again in the store, so the
                    // success or failure logged below comes from the store and not from the add
                    // call.
                    driverCert = m_certificateManager.GetDriverCertificate();
                    m_certificateManager.AddCertificateToStore(driverCert, CertificateType.Driver);

                    // this is a second attempt
                    driverCert = m_certificateManager.GetCertificate(CertificateType.Driver, true);
                    if (driverCert == null)
                    {
                        Log.LogError(SourceName, "Driver certificate install failed.");
                    }
                    else
                    {
                        Log.LogInformation(SourceName, "Driver certificate installation successful.");
                    }
                }
                else
                {
                    Log.LogInformation(SourceName, $"Driver certificate already installed.");
                }
            }
            catch (Exception ex)
            {
                Log.LogError(SourceName, "Unable to install driver certificate.", ex);
            }

            try
            {
                // The cloud upload certificate is identified by the device id used as its subject
                // name, which ties each certificate to one unit.
                var deviceIdProvider = new DeviceIdProvider();
                var subjectName = deviceIdProvider.GetDeviceId();
                var cloudUploadCert = m_certificateManager.GetCertificateBySubjectName(subjectName);
                if (cloudUploadCert == null)
                {
                    // The order of fallbacks is: the store, then the copy on disk imported into
                    // the store, then a freshly generated certificate.
                    cloudUploadCert = m_certificateManager.GetCertificateFromFile(CertificateType.CloudUpdate);
                    if (cloudUploadCert != null)
                    {
                        Log.LogInformation(SourceName,
                            $"Cloud upload certificate ('{subjectName}') not found in store. Trying import from local copy.");
                        m_certificateManager.AddCertificateToStore(cloudUploadCert,
                            CertificateType.CloudUpdate);
                    }
                    else
                    {
                        Log.LogInformation(SourceName,
                            $"Cloud upload certificate ('{subjectName}') not found in store. Trying to create a new one.");
                        cloudUploadCert = m_certificateManager.GenerateCloudUpdateCertificate(subjectName);
                    }

                    // this is a second attempt
                    cloudUploadCert = m_certificateManager.GetCertificate(CertificateType.CloudUpdate, true);
                    // Whichever path was taken above, this re-query from the store decides whether
                    // the install is reported as successful.
                    if (cloudUploadCert == null)
                    {
                        Log.LogError(SourceName,
                            $"Cloud upload certificate ('{subjectName}') install failed.");
                    }
                    else
                    {
                        Log.LogInformation(SourceName,
                            $"Cloud upload certificate ('{subjectName}') installation successful.");
                    }
                }
                else
                {
                    Log.LogInformation(SourceName,
                        $"Cloud upload certificate already installed in the store.");

                    // if cert is on the computer, make sure it's on disk
                    if (m_certificateManager.GetCertificateFromFile(CertificateType.CloudUpdate) == null)
                    {
                        // Keeps the disk copy in step with the store, so a later start that finds
                        // the store empty can import from disk and not generate a new certificate.
                        m_certificateManager.ExportCertificateToDisk(cloudUploadCert, CertificateType.CloudUpdate);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError(SourceName, "Unable to install Cloud upload certificate.", ex);
            }

            // get hardware configuration
            try
            {
                Log.LogInformation(SourceName, "STEP 3. GETTING HARDWARE CONFIGURATION");

                // A null result or an undefined hardware type stops the service and returns before
                // the container is built, so no HAL or web work happens on unknown hardware.
                s_hardwareConfiguration = HardwareConfiguration.Load(m_fileSystem);
                if (s_hardwareConfiguration == null)
                {
                    Log.LogError(SourceName, "Unable to start the service. Hardware configuration is undefined.");
                    Stop();
                    return;
                }

                Log.LogInformation(SourceName, s_hardwareConfiguration.ToString());

                if (s_hardwareConfiguration.SharpType == SharpType.Undefined)
                {
                    Log.LogError(SourceName, "Unable to start the service. Sharp type is undefined.");
                    Stop();
                    return;
                }
            }
            catch (Exception ex)
            {
                // Any exception while loading the configuration is treated the same as a missing
                // configuration, so the service is stopped.
                Log.LogError(SourceName, "Unable to start the service. Hardware type cannot be determined.", ex);
                Stop();
                return;
            }

            // create the container and all bindings
            try
            {
                // Instances have to be registered on the builder before Build is called; the
                // hardware configuration is exposed only as IHardwareConfiguration.
                var builder = ContainerConfiguration.CreateContainer();

                builder.RegisterInstance(m_fileSystem);
                builder.RegisterInstance(m_certificateManager);

                builder.RegisterInstance(s_hardwareConfiguration).As<IHardwareConfiguration>();
                var container = builder.Build();

                // The manager is resolved right away but not initialized until after the user
                // configuration and HAL client are ready.
                PlateReaderManager = container.Resolve<IPlateReaderManager>();

                // The web app created below resolves through this container: set here, not from a task that could
                // run after it (the web app then took no container, or the disposed one of an earlier start).
                SelfHost.Configure(container);


                Log.LogInformation(SourceName, "STEP 4. GETTING SOFTWARE CONFIGURATION");

                // Assigns the static user configuration that is read from here on, including by
                // the GPIO worker queued further down.
                LoadUserConfiguration();

                // The extension lookup can return null; the log line then shows the unknown
                // placeholder next to the GUID.
                var configuredExtensionGuid = s_userConfiguration.CurrentExtension;
                var configuredExtension = configuredExtensionGuid.GetExtension();
                Log.LogInformation(SourceName, $"Configured extension is '{configuredExtension?.Name ?? "<unknown>"}' (GUID={configuredExtensionGuid}).");

                if (s_userConfiguration.SecuritySettings.AllowReadTriggerFromApi)
                {
                    Log.LogWarning(SourceName, "The 'AllowReadTriggerFromApi' flag is turned ON in the configuration. For security reasons we recommend using the new authenticated route instead.");
                }

                // Stays null on non-VScan hardware, which also skips the GPIO thread, the wait
                // loop and the aux input setup further down.
                IHalClient halClient = null;
                bool isVScan = s_hardwareConfiguration.IsType(SharpType.VScan, SharpType.Undefined);
                if (isVScan)
                {
                    Log.LogInformation(SourceName, "STEP 5. INITIALIZING SHARP HAL");
                    // Can take up to about a minute while the HAL connection is retried; the
                    // client comes back even if it never connected.
                    halClient = InitializeSharpClient();
                    // The plate reader status and the focus mode LED are both cleared before the
                    // manager is initialized.
                    halClient.StatusPlatereader = false;
                    halClient.SetStatusLedFocusMode(false); // initialize focus mode LED to false
                }

                PlateReaderManager.Initialize(s_hardwareConfiguration, s_userConfiguration);

                // now that the webservice is also started, unblock the GPIOs.

                if (isVScan)
                {
                    // launch GPIO initialization on a separate thread because SharpHal responds poorly and slows initialization considerably
                    Log.LogInformation(SourceName, "Starting thread for initializing GPIO");

                    // synchronize access to the value before launching GPIO thread
                    s_isGpioCompleted = false;
                    // The flag is cleared just before queueing, and InitializeGpio sets it back to
                    // true on every return path, which is what lets the wait loop below finish.
                    ThreadPool.QueueUserWorkItem(InitializeGpio, halClient);
                }

                Log.LogInformation(SourceName, "PlateReader service host is ready to accept requests");


                Log.LogInformation(SourceName, "STEP 7. INITIALIZING WEB SERVICES");

                // These file system and certificate manager instances are new ones, separate from
                // the injected ones registered in the container, and only the web app uses them.
                var fileSystem = new FileSystem();
                var certManager = new Certificate.CertificateManager();
                WebAppConfig portalConfig = new WebAppConfig(fileSystem, certManager);

                // The configured certificate is bound to the secure port before the web app is
                // created; a failure here is only logged as a warning.
                InitializeHttpSecurity(certManager, portalConfig);

                m_webApp = WebAppFactory.CreateWebApp(fileSystem, certManager, portalConfig);
                // Only after this call is the primary host URL used in the log line below.
                m_webApp.Config.Prefer();

                Log.LogInformation(SourceName, $"PlateReader is ready to accept WEB requests on {m_webApp.Config.PrimaryHostUrl}");
                
                // Make sure the GPIO LED initialization is complete
                // Changing Covert Mode may cause the AC to reboot, causing virtual cameras to disconnect
                // this would be a problem if WebApi or the Integrated Api start processing requests before the end of this routine.
                while (isVScan && !s_isGpioCompleted)
                {
                    // Polls every 100 ms with no timeout, so startup is not reported ready until
                    // the GPIO worker sets the flag.
                    Thread.Sleep(100);
                }

                Log.LogInformation(SourceName, "========== PlateReader is READY ==========");
                if (halClient != null)
                {
                    // Gives the window the names of the HAL auxiliary inputs; this only happens on
                    // VScan hardware. Where WPF is absent (Mono) the window's type can't load: there is no window.
                    try
                    {
                        SetMainWindowInputs(halClient.GetAuxInputNames());
                    }
                    catch (TypeLoadException)
                    {
                    }
                }
            }
            catch (global::Sharp.Interfaces.CertificateNotFoundException ex)
            {
                // Recovery path for a configured HTTPS certificate that cannot be found: make a
                // new self-signed one, store its thumbprint, bind it, then reboot so the next
                // start uses it.
                Log.LogWarning(SourceName, $"Cannot find the configured certificate '{ex.Thumbprint}'.", ex);
                Log.LogInformation(SourceName, "Generating a new self-signed certificate, updating the user.config and rebooting");

                var certMgr = new Certificate.CertificateManager();
                var fileSystem = new FileSystem();

                var newSSCert = certMgr.GenerateNewSelfSignedCertificate();
                s_userConfiguration.PortalSecurityConfiguration.ActiveCertificateThumbprint = newSSCert.Thumbprint;
                // The new thumbprint has to be saved before the reboot, otherwise the next start
                // would look for the missing certificate again.
                s_userConfiguration.Save(fileSystem);

                certMgr.BindCertificateToPort(newSSCert.Thumbprint, WebAppConfig.SecureBasePort);

                // reboot directly
                if (HardwareAbstractionFactory.Current.CanReboot)
                {
                    // On platforms that cannot reboot, the method just returns, with the new
                    // certificate bound but the web app not created.
                    WindowsController.ExitWindows(RestartOptions.Reboot, true);
                }
            }
            catch (Exception ex)
            {
                // Any other failure is logged and rethrown; because StartService runs on a pool
                // thread from StartServiceAsync, the rethrown exception is unhandled there, and in
                // .NET that ends the process.
                Log.LogError(SourceName, "Unable to start the service.", ex);
                Thread.Sleep(500);
                throw;
            }
        }

        /// <summary>
        /// Hands the HAL auxiliary input names to the WPF main window. A method that names a WPF
        /// type cannot be compiled by Mono's JIT, so the call stands in its own method and the rest
        /// of StartService runs where WPF is absent (the failure then stays in this call, and StartService catches it).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void SetMainWindowInputs(string[] inputNames)
        {
            MainWindow.SetInputs(inputNames);
        }

        /// <summary>
        /// Runs the initialization process asynchronously
        /// </summary>
        public void StartServiceAsync()
        {
            //This function using callback to implement asynchronous call to startService function
            WaitCallback startCallback = delegate
            {
                // Runs the whole startup sequence on a pool thread, so OnStart returns to the
                // service manager at once.
                StartService();
            };
            ThreadPool.QueueUserWorkItem(startCallback);
        }

        /// <summary>
        /// Shuts down services used by WCF.
        /// </summary>
        public void StopService()
        {
            // Tolerates a partial start: the web app and the manager may each be null if startup
            // stopped early.
            try
            {
                // clean up resources properly
                m_webApp?.Dispose();
                if (PlateReaderManager != null)
                {
                    PlateReaderManager.Dispose();
                    // Setting the manager to null makes a second call, such as OnShutdown after
                    // OnStop, skip disposing it again.
                    PlateReaderManager = null;
                }
            }
            finally
            {
                // Set in finally, so WaitForExit callers are released even when disposing throws.
                m_exitApplicationEvent.Set();
            }
        }

        /// <summary>
        /// Blocks the calling thread until StopService runs.
        /// </summary>
        public void WaitForExit()
        {
            m_exitApplicationEvent.WaitOne();
        }

        /// <summary>
        /// Runs on a pool thread and takes the HAL client as its state object; it owns that client
        /// and disposes it when done.
        /// </summary>
        internal static void InitializeGpio(object state)
        {
            // A missing or wrong-typed state counts as finished, so the startup wait loop is not
            // left waiting.
            var halClient = state as IHalClient;
            if (halClient == null)
            {
                Log.LogError(SourceName,
                    "Sharp client is not instanciated. Cannot initialize GPIO properly (Led Covert Mode & Blink Mode & Dry Contact).");
                s_isGpioCompleted = true;
                return;
            }

            // Rechecks the hardware type on its own, so calling it directly on other hardware only
            // sets the flag and returns.
            if (!s_hardwareConfiguration.IsType(SharpType.VScan, SharpType.Undefined))
            {
                s_isGpioCompleted = true;
                return;
            }

            // initialize GPIOs
            try
            {
                Log.LogInformation(SourceName, "Initializing GPIO: Led Covert Mode.");
                var numberOfCams = s_hardwareConfiguration.NumberOfLprCamerasPerStack;
                // Camera ids run from 0 to one less than the count; for example, a count of 2
                // gives ids 0 and 1.
                for (uint camId = 0; camId < numberOfCams; camId++)
                {
                    try
                    {
                        halClient.SetStatusLedCovertMode(camId, s_userConfiguration.CovertMode);
                    }
                    catch (BadReplyException ex)
                    {
                        // A bad reply is treated as a camera that is not connected and logged only
                        // at debug level; the loop moves on to the next camera either way.
                        Log.LogDebug(SourceName, $"Could not configure covert mode for Camera {camId} (camera probably not connected).", ex);
                    }
                    catch (Exception ex)
                    {
                        Log.LogError(SourceName, $"Could not configure covert mode for Camera {camId}.", ex);
                    }
                }

            }
            finally
            {
                // The client is disposed and the flag set in finally, so even an exception outside
                // the per-camera handlers still ends the startup wait.
                halClient.Dispose();
                s_isGpioCompleted = true;
            }
        }

        internal static void LoadUserConfiguration()
        {
            // Always reads with a new FileSystem, not the injected instance.
            s_userConfiguration = UserConfiguration.Load(new FileSystem());
        }

        /// <summary>
        /// Host shutdown goes through the same teardown as a normal stop; errors are logged as
        /// warnings and not passed back to the service manager.
        /// </summary>
        protected override void OnShutdown()
        {
            try
            {
                Log.LogInformation(SourceName, "System is shutting down.");
                StopService();
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, $"Error during system shutdown: {ex.Message}", ex);
            }
        }

        protected override void OnStart(string[] args)
        {
            // StartService does not run here; it is queued on a pool thread.
            StartServiceAsync();
        }

        /// <summary>
        /// Exceptions from StopService are logged as warnings so the stop request itself does not
        /// fail.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                Log.LogInformation(SourceName, "Service is being STOPPED.");
                StopService();
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, $"Error stopping the service: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Initializes the environment.
        /// </summary>
        private static void InitializeEnvironment()
        {
            Log.LogInformation(SourceName, "Setting up application environment.");

            // Because of a Windows 8 security issue, NetBios sharing must turn on in order for the host to access itself over a hostname.
            // Otherwise all web (WCF) access to http://localhost:88/ will fail silently

            FirewallHelper.DisableRules("NetBios TCP");
            // The TCP and UDP NetBios rules are disabled and the name-in sharing rule is enabled,
            // by rule name.
            FirewallHelper.DisableRules("NetBios UDP");
            FirewallHelper.EnableRules("File and Printer Sharing (NB-Name-In)");
        }

        /// <summary>
        /// The thumbprint comes from the web app configuration, and the port is always
        /// WebAppConfig.SecureBasePort.
        /// </summary>
        private static void InitializeHttpSecurity(Certificate.CertificateManager certificateManager, IWebAppConfig config)
        {
            //  NETSH HTTP ADD SSLCERT ...
            try
            {
                certificateManager.BindCertificateToPort(config.CertificateThumbprint, WebAppConfig.SecureBasePort);
            }
            catch (Exception ex)
            {
                // Writes to the portal diagnostics logger and not to Log, then carries on so web
                // app creation is still attempted.
                Api.Portal.Diagnostics.Logger.Current.TraceEvent(TraceEventType.Warning, 0, "Error ignored while applying HTTPS changes to the web server.", ex);
            }
        }

        /// <summary>
        /// Initializes the ip settings.
        /// </summary>
        private static void InitializeIpSettings()
        {
            Log.LogInformation(SourceName, "STEP 1. SETTING HOST IP ADDRESS");
            var networkSettingsManager = new NetworkSettingsManager();
            NetworkSettings networkSettings = networkSettingsManager.GetNetworkSettings();
            // Reads the current network settings and applies them again, passing true.
            networkSettingsManager.ApplyNetworkSettings(networkSettings, true);
        }

        private void CheckIfDebuggerRequired()
        {
            if (s_waitForDebugger)
            {
                Log.LogInformation(SourceName, "*** Waiting for a debugger to attach to the application (see: <WaitForDebugger> in PlateReader.config) ***");
                // Gives a 60,000 ms budget checked every 200 ms, so at most 300 sleeps before
                // giving up.
                var msecCtr = 60 * 1000;
                for (; msecCtr > 0 && !Debugger.IsAttached; msecCtr -= 200)
                {
                    Thread.Sleep(200);
                }

                // The counter is still positive only when the loop ended because a debugger
                // attached, not because time ran out.
                if (msecCtr > 0)
                {
                    Log.LogInformation(SourceName, "*** Debugger attached to the application ***");
                }
                else
                {
                    Log.LogInformation(SourceName, "*** Timed-out waiting for Debugger to attach to the application. Application will resume ***");
                }
            }
        }

        /// <summary>
        /// Initializes the Sharp client.
        /// </summary>
        /// <returns>The instance of Sharp client.</returns>
        private IHalClient InitializeSharpClient()
        {
            // A virtual machine or a workstation gets the emulated HAL; only real hardware uses
            // the HAL Windows service.
            var useEmulatedHal = HardwareAbstractionHelper.IsRunningOnVirtualMachine() ||
                                 HardwareAbstractionHelper.IsRunningOnWorkstation();

            if (useEmulatedHal)
            {
                Log.LogWarning(SourceName, "PlateReader will use SIMULATED Sharp HAL because it is not running on the SharpV platform.");

                // Sets the factory to hand out one emulated client instance, so the Create call
                // below returns it.
                HalClientFactory.Configure(
                    conf => conf.SetUniqueClientInstance(new SharpEvoEmulatedHalClient()));
            }
            else
            {
                // Calls the private overload that makes sure the HAL Windows service is running;
                // it only logs on failure and does not throw.
                StartService("SharpHal");
            }

            Log.LogInformation(SourceName, "Initializing the Sharp HAL client channel.");

            var client = HalClientFactory.Create();
            // Cleared on a successful connect, so after the loop a non-null value means every
            // attempt failed.
            var lastException = (Exception)null;

            // Wait until sharp hal is ready to go.
            for (var I = 0; I < 30; I++)
            {
                try
                {
                    // 30 attempts with a 2,000 ms timeout each give the 60 seconds mentioned in
                    // the error log below.
                    client.Connect(2_000);
                    lastException = null;
                    Log.LogDebug(SourceName, "Sharp HAL client channel connected.");
                    break; // done
                }
                catch(Exception ex)
                {
                    Log.LogDebug(SourceName, $"Could not connect to Sharp HAL after {2_000} ms (attempt {I + 1} of {30}).", ex);
                    lastException = ex;
                }
            }

            if(lastException != null)
            {
                Log.LogError(SourceName, $"Could not connect to Sharp HAL service after {60} seconds. All subsequent calls to the Sharp HAL will fail.", lastException);
            }

            // Returned whether or not it connected; callers cannot tell the difference from the
            // return value.
            return client;
        }

        /// <summary>
        /// Same name as the public StartService but a different job: it makes sure a Windows
        /// service is running and does nothing when the name is null.
        /// </summary>
        private void StartService(string serviceName)
        {
            if (serviceName != null)
            {
                try
                {
                    Log.LogDebug(SourceName, $"Verifying that service '{serviceName}' is started.");
                    using (var svcHal = new ServiceController(serviceName))
                    {
                        svcHal.Refresh();
                        // Both Running and StartPending count as already up, so a service that is
                        // still starting is not started a second time.
                        if (svcHal.Status != ServiceControllerStatus.Running
                            && svcHal.Status != ServiceControllerStatus.StartPending)
                        {
                            Log.LogInformation(SourceName, $"Service '{serviceName}' is stopped. Starting it.");
                            svcHal.Start();
                            // Polls once a second for up to 30 seconds; for example, a service
                            // that reaches Running after 3 s ends the loop on the third refresh.
                            for (int msecCtr = 30 * 1000; msecCtr > 0 && svcHal.Status != ServiceControllerStatus.Running; msecCtr -= 1000)
                            {
                                Thread.Sleep(1000);
                                svcHal.Refresh();
                            }

                            if (svcHal.Status == ServiceControllerStatus.Running)
                            {
                                Log.LogInformation(SourceName, $"Service '{serviceName}' is started and running.");
                            }
                            else
                            {
                                Log.LogWarning(SourceName, $"Service '{serviceName}' could not be started.");
                            }
                        }
                        else
                        {
                            Log.LogDebug(SourceName, $"Service '{serviceName}' is already running (or starting).");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, such as the service not being installed, is logged as a warning
                    // and does not stop startup.
                    Log.LogWarning(SourceName, $"Verification that service '{serviceName}' is running FAILED.", ex);
                }
                finally
                {
                    Log.LogDebug(SourceName, $"Verification that service '{serviceName}' is running is done.");
                }
            }
        }

        #region Application lifetime management

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // The components container is disposed only on an explicit dispose, not on
            // finalization.
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }
        #endregion Application lifetime management

        #region Windows Service Template Code

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// The ServiceName set here is the name the service manager knows this service by, so it
        /// has to match the installed service.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "LantedorPlateReader";
        }

        #endregion Windows Service Template Code
    }
}
