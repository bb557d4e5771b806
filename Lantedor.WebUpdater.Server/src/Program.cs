/*
 * Entry point of the web updater process. Main sets up logging, reads the protocol and portal URL
 * from the arguments, and builds a Program. The Program sets the configuration paths and owns the
 * web app. Main then starts the server on a pool thread, prepares the device and resumes an
 * interrupted update if resume info exists. Main blocks on CompletedEvent until it is signalled,
 * then stops the host and disposes everything.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Lantedor.Updater.Shared.Configuration;
using static Lantedor.Updater.Shared.Constants;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Environment;
using Lantedor.Updater.Shared.Services;
using Lantedor.WebUpdater.Services;

namespace Lantedor.WebUpdater
{
    public sealed class Program : IDisposable
    {
        private readonly WebUpdaterApp m_webUpdaterApp;
        private bool m_disposed;

        #region Constructors and Destructor

        /// <summary>
        /// The static configuration file name and installation path are set before the web app
        /// object is created.
        /// </summary>
        public Program()
        {
            InitializeConfigurationFile();

            // The event starts unsignalled, so Main blocks until the event is set. It is exposed
            // only as a WaitHandle, so outside code can wait on it but not signal it through this
            // property.
            CompletedEvent = new AutoResetEvent(initialState: false);

            m_webUpdaterApp = new WebUpdaterApp();
            m_webUpdaterApp.Completed += (sender, e) => ((AutoResetEvent)CompletedEvent).Set();
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Set from the first command-line argument and read as static state.
        /// </summary>
        public static bool IsSecured;

        public static Uri PortalUrl;

        public WaitHandle CompletedEvent { get; private set; }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion

        #region Methods

        /// <summary>
        /// The m_disposed flag makes repeated calls a no-op. Disposing the app before closing the
        /// event keeps the event alive for anything the app still signals while shutting down.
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

            m_webUpdaterApp.Dispose();

            CompletedEvent.Close();
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// If the locator finds no installation path, null or empty, the process base directory is
        /// used instead.
        /// </summary>
        private static void InitializeConfigurationFile()
        {
            UpdaterServiceConfiguration.ConfigFileName = ConfigurationFile.UpdaterServiceConfigurationFile;

            UpdaterServiceLocator updaterServiceLocator = new UpdaterServiceLocator();
            updaterServiceLocator.InitializeUpdaterHandling();
            UpdaterServiceConfiguration.ChangeInstallationPath(string.IsNullOrEmpty(updaterServiceLocator.InstallationPath) ? AppDomain.CurrentDomain.BaseDirectory : updaterServiceLocator.InstallationPath);
        }

        /// <summary>
        /// Logs go to the root of drive E: when it exists, otherwise to DataPath. Main calls this
        /// before the Program constructor sets the installation path, so DataPath here is whatever
        /// the configuration held before that change.
        /// </summary>
        private static void InitializeLogger()
        {
            if (Directory.Exists(@"E:\"))
            {
                Logger.Instance.AppendLogger(new TraceSwitchLogger(@"E:\"));
            }
            else
            {
                Logger.Instance.AppendLogger(new TraceSwitchLogger(UpdaterServiceConfiguration.DataPath));
            }
        }

        private static void Main(string[] args)
        {
            InitializeLogger();

            Logger.Instance.WriteInfo(TraceSourceType.WebUpdater, string.Format("WebUpdater [{0}] Start -----------------------------------------", Process.GetCurrentProcess().Id));

            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

            IsSecured = false;
            // Only an exact, case-sensitive "https" as the first argument turns on secure mode.
            // Anything else, or no arguments, stays insecure.
            if(args.Length > 0 && args[0] == "https")
            {
                IsSecured = true;
            }

            Logger.Instance.WriteInfo(TraceSourceType.WebUpdater, "WebUpdater was called with " + (IsSecured ? "SECURE" : "INSECURE") + " protocol.");

            // A relative "../" is the default return link when no second argument is given.
            PortalUrl = new Uri("../", UriKind.Relative);

            if(args.Length > 1)
            {
                var portalUrlStr = args[1];

                if (portalUrlStr.Length > 1 && portalUrlStr[0] == '\"' && portalUrlStr[portalUrlStr.Length - 1] == '\"')
                {
                    portalUrlStr = portalUrlStr.Substring(1, portalUrlStr.Length - 2);
                }

                // If parsing fails, PortalUrl keeps the default "../" and the log line below shows it.
                Uri parsedPortalUrl;
                if (Uri.TryCreate(portalUrlStr, UriKind.RelativeOrAbsolute, out parsedPortalUrl))
                {
                    PortalUrl = parsedPortalUrl;
                }

                Logger.Instance.WriteInfo(TraceSourceType.WebUpdater, "WebUpdater URL for returning to Portal is " + PortalUrl + ".");
            }

            using (var program = new Program())
            {
                // Do not block the Main thread. Otherwise the web server would become unusable.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    // The host starts first, so clients can connect before the device is prepared
                    // or a resumed update begins.
                    program.m_webUpdaterApp.StartWebServerHost();
                    program.m_webUpdaterApp.PreparePlateReaderForUpdate();

                    try
                    {
                        ResumeInfo resumeInfo = Redirector.GetResumeInfo(UpdaterServiceConfiguration.DataPath);
                        if (resumeInfo != null)
                        {
                            program.m_webUpdaterApp.ResumeUpdate();
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.WriteError(TraceSourceType.WebUpdater, string.Format("Unable to read the resume information from '{0}': {1}", UpdaterServiceConfiguration.DataPath, e.Message));
                        // Deleting unreadable resume info stops the next start from failing on the
                        // same data.
                        Redirector.DeleteResumeInfo(UpdaterServiceConfiguration.DataPath);
                    }
                });

                // The using block disposes the Program, which means the app and the event, only
                // after the host has stopped.
                program.CompletedEvent.WaitOne();

                program.m_webUpdaterApp.StopWebServerHost();

                Logger.Instance.WriteInfo(TraceSourceType.WebUpdater, "WebUpdater has terminated.");
            }
        }

        /// <summary>
        /// The handler only logs. The runtime still ends the process after an unhandled exception.
        /// </summary>
        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            Exception exception = (Exception) args.ExceptionObject;
            Logger.Instance.WriteError(TraceSourceType.WebUpdater, "WebUpdater will end now because of an unhandled exception: " + exception);
        }

        #endregion
    }
}
