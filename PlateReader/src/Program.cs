/*
 * Starts the plate reader process. Configuration is read into static fields, the logger service is
 * started, syslog status is logged, and old SSL/TLS protocols are turned off on real hardware.
 * Command-line switches are parsed, other copies of the same executable are optionally killed, and
 * the program then runs either as an interactive application or as a Windows service. Any startup
 * exception is logged by the outer catch, and the termination message is logged in every case by
 * the finally block.
 */
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Initialization;
using System;
using System.ComponentModel;
using System.Threading;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.PlateReader.Certificate;
using Lantedor.LicensePlateManagement.PlateReader.Security;
using Sharp.Hal.Emulator;
using Sharp.Interfaces;

namespace Lantedor.LicensePlateManagement.PlateReader
{
    public static class Program
    {
        /// <summary>
        /// Default value only; Main replaces it from configuration before Initialize copies it into
        /// the unhandled-exception handler.
        /// </summary>
        private static string DumpFolder = "C:\\";
        private static bool GenerateDumpFiles;
        private static bool WaitForDebugger;

        /// <summary>
        ///     The main entry point for the application.
        /// </summary>
        [MTAThread]
        public static void Main(string[] args)
        {
            try
            {
                var fileSystem = new FileSystem();
                ICertificateManager certificateManager = new CertificateManager();

                // Load Plate Reader Configuration
                var config = PlateReaderConfiguration.GetPlateReaderConfiguration(fileSystem);

                // These assignments must come before StartAsApplication or StartAsService, because
                // Initialize and the debugger wait read these static fields.
                DumpFolder = config.DumpFolder;
                GenerateDumpFiles = config.GenerateDumpFiles;
                WaitForDebugger = config.WaitForDebugger;

                // Runs before the first Log call below; it starts the LantedorLogger service and
                // then pauses 1500 ms.
                EnsurePrerequisiteServicesRun();

                Log.LogInformation("Plate Reader", "========== PlateReader is starting. ==========");

                // Saving syslog server configuration status
                SyslogConfiguration syslogConfig = null;
                try
                {
                    syslogConfig = SyslogConfiguration.Load();
                }
                catch
                {
                    // Any failure while loading falls back to a disabled configuration, so the
                    // finally block logs "OFF" instead of failing.
                    syslogConfig = new SyslogConfiguration { IsEnabled = false };
                }
                finally
                {
                    // With syslog enabled, the message is "ON (", the server, two spaces, the
                    // protocol and ")"; otherwise it is just "OFF".
                    string message = syslogConfig.IsEnabled ? string.Format("ON ({0}  {1})",syslogConfig.Server,syslogConfig.NetworkProtocol): "OFF";
                    Log.LogInformation("Plate Reader", string.Format("Syslog server configuration: {0}.", message));
                }

                // On real hardware, SSL2, SSL3, TLS 1.0 and TLS 1.1 are disabled at the system
                // level. When talking to the emulator, the protocols are left alone and only a
                // warning is logged.
                if (!HardwareAbstractionHelper.IsRunningOnWorkstation()) // Should only disable unsecured protocols when not talking with the emulator.

                {
                    SecurityProvider.DisableProtocol(SecurityProvider.Protocols.Ssl2);
                    SecurityProvider.DisableProtocol(SecurityProvider.Protocols.Ssl3);
                    SecurityProvider.DisableProtocol(SecurityProvider.Protocols.Tls10);
                    SecurityProvider.DisableProtocol(SecurityProvider.Protocols.Tls11);

                    // The |= adds Tls12 to whatever protocol flags are already set instead of
                    // replacing them.
                    System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                    SecurityProvider.SetSystemDefaultTlsAndStrongCrypto();
                }
                else
                {
                    Log.LogWarning("Plate Reader", "Skipping disabling SSL and TLS security protocols (running on a workstation, not a real Sharp).");
                }

                // A desktop or console launch is already interactive, so it runs as an application
                // even without -run. A launch by the service controller needs -run to do so.
                var isApplication = Environment.UserInteractive; // Assume running as a silent service unless otherwise specified.
                var restart = false;
                var delay = 0;
                // Any argument other than -run or -restart is parsed as a delay in seconds. A
                // failed TryParse sets delay to 0, so "5" sleeps 5000 ms, while "5 x" does not
                // sleep at all.
                foreach (var arg in args)
                {
                    if (arg == "-run")
                    {
                        isApplication = true;
                    }
                    else if (arg == "-restart")
                    {
                        restart = true;
                    }
                    else
                    {
                        // This is to support the version 10 command line.
                        int.TryParse(arg, out delay);
                    }
                }

                if (delay > 0)
                {
                    Thread.Sleep(delay * 1000);
                }

                // Only in application mode with -restart, every other process whose main module
                // path matches this executable is killed. Processes with ids 0 and 4 and the
                // current process are excluded.
                if (restart && isApplication)
                {
                    // Element 0 is the program path; stripping ".vshost" lets a hosted debug run
                    // match the plain executable.
                    var processName = Environment.GetCommandLineArgs()[0].Replace(".vshost", "");
                    foreach (var process in System.Diagnostics.Process.GetProcesses())
                    {
                        try
                        {
                            if (process.Id != 0 && process.Id != 4 && process.MainModule.FileName.Replace(".vshost", "") == processName &&
                                process.Id != System.Diagnostics.Process.GetCurrentProcess().Id)
                            {
                                process.Kill();
                                // The wait lasts up to 60 seconds. The exception thrown below is
                                // not a Win32Exception, so it escapes the inner catch and is
                                // logged by the outer catch, ending startup.
                                process.WaitForExit(60000);
                                if (!process.HasExited)
                                {
                                    Log.LogError("Plate Reader", "Cannot properly terminate other instances. Exiting.");
                                    throw new Exception("Cannot properly terminate other instances. Exiting.");
                                }
                            }
                        }
                        catch (Win32Exception)
                        {
                            // There are 2 issues here that can be "ignored".
                            // First, ignore "Access denied" caused by running processes owned by other users.
                            // Second, ignore processes that are terminated since getting the list of processes.
                        }
                    }
                }

                if (isApplication)
                {
                    StartAsApplication(fileSystem, certificateManager);
                }
                else
                {
                    StartAsService(fileSystem, certificateManager);
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Plate Reader", "Error starting application.", ex);
            }
            finally
            {
                Log.LogInformation("Plate Reader", "========== PlateReader is terminated ==========");
            }
        }

        /// <summary>
        /// Starts the LantedorLogger service through ServiceManager and blocks for 1.5 seconds
        /// before Main continues.
        /// </summary>
        private static void EnsurePrerequisiteServicesRun()
        {
            var serviceManager = new ServiceManager("ServiceManager");
            serviceManager.StartService("LantedorLogger");
            Thread.Sleep(1500);
        }

        /// <summary>
        ///     Initialize the application operations.
        /// </summary>
        private static void Initialize()
        {
            // Hooks the handler and passes it the dump settings taken from configuration. It also
            // tells the handler to exit the process on OutOfMemoryException.
            UnhandledExceptionHandler.HandleUnhandledException();
            UnhandledExceptionHandler.GenerateDumpFiles = GenerateDumpFiles;
            UnhandledExceptionHandler.DumpFolder = DumpFolder;
            UnhandledExceptionHandler.ExitOnOutOfMemoryException = true;
        }

        private static void StartAsApplication(IFileSystem fileSystem, ICertificateManager certificateManager)
        {
            Initialize();

            // Passes false for the first argument because in application mode the debugger wait is
            // done by the wait window on the UI thread.
            var service = new PlateReaderService(false, fileSystem, certificateManager);
            // The UI thread shows the wait window if configured, starts the service
            // asynchronously, runs App until it closes, and then stops the service. It is a
            // background thread, so the process lifetime is set by the main thread's WaitForExit
            // below.
            var thread = new Thread(() =>
            {
                // Synchronously wait for a debugger to attach if requested in the configuration.
                if (WaitForDebugger && !System.Diagnostics.Debugger.IsAttached)
                {
                    Log.LogInformation("Plate Reader", "*** Waiting for a debugger to attach to the application (see: <WaitForDebugger> in PlateReader.config) ***");

                    var waitWindow = new WaitWindow();
                    waitWindow.ShowDialog();
                }

                service.StartServiceAsync();

                var app = new App();
                app.Run();
                service.Stop();
            })
                         {
                             Name = "Main Window",
                             IsBackground = true,
                         };

            // Must be set before Start; the WaitWindow dialog needs an STA thread.
            thread.SetApartmentState(ApartmentState.STA); // Needed to show the WaitForDebugger window.
            thread.Start();

            service.WaitForExit();
        }

        private static void StartAsService(IFileSystem fileSystem, ICertificateManager certificateManager)
        {
            Initialize();
            // In service mode, the debugger wait is passed to the service as its first argument.
            // It is true only when configured and no debugger is attached.
            var prReaderService = new PlateReaderService(WaitForDebugger && !System.Diagnostics.Debugger.IsAttached, fileSystem, certificateManager);
            // Blocks until the service controller stops the service; Main then logs its
            // termination message.
            System.ServiceProcess.ServiceBase.Run(prReaderService);
        }
    }
}
