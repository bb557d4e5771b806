/*
 * Rebuilds the Windows performance counters for two services while those services are stopped.
 * Rebuild first records which of the two services are running and stops only those. It then runs a
 * PowerShell script found beside the executable to recreate the counters. If the script fails, it
 * runs lodctr /R and WINMGMT /RESYNCPERF and then runs the script once more. The services that
 * were recorded as running are started again whatever the outcome, and the last script result is
 * returned. The two running flags are instance state shared by the gather, stop and start steps,
 * so GatherCurrentServiceStatus must run before StopServices and StartServices.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using Lantedor.LicensePlateManagement.Logger;

namespace SharpPerfCounterRebuilder
{
    class SharpPerfCounterRebuilder
    {
        /// <summary>
        /// Timeout in milliseconds for each stop or start wait: 30000 gives a TimeSpan of 30
        /// seconds per service.
        /// </summary>
        private int m_operationTimeout = 30000;
        private string m_sharpHalServiceName = "SharpHal";
        private string m_plateReaderServiceName = "LantedorPlateReader";
        private static string LoggerSource = "PerformanceCounter";

        /// <summary>
        /// Set by GatherCurrentServiceStatus and read by StopServices and StartServices, so a
        /// service that was already stopped before the rebuild is neither stopped nor started by
        /// it.
        /// </summary>
        bool m_wasSharpHalServiceRunning = false;
        bool m_wasPlateReaderServiceRunning = false;

        /// <summary>
        /// Returns true only when a script run succeeded, either on the first attempt or on the
        /// second attempt after the counter database rebuild. Services are restarted even on
        /// failure, so the machine goes back to the service state it had before.
        /// </summary>
        public bool Rebuild()
        {
            Log.LogInformation(LoggerSource, "Starting rebuild performance counters...");

            GatherCurrentServiceStatus();

            StopServices();

            var success = RecreatePerformanceCounters();
            if (!success)
            {
                // The results of the three tool runs are not checked here; the second script run
                // alone decides success.
                RebuildPerformanceCountersDB();

                // Recreate SharpPerfCounters
                success = RecreatePerformanceCounters();
            }
            
            StartServices();

            if (success)
            {
                Log.LogInformation(LoggerSource, "Rebuild performance counters finished successfully");
            }
            else
            {
                Log.LogWarning(LoggerSource, "Rebuild performance counters finished UNSUCCESSFULLY");
            }
            return success;
        }

        private void GatherCurrentServiceStatus()
        {
            Log.LogDebug(LoggerSource, "Checking which services are running...");
            m_wasSharpHalServiceRunning = IsServiceRunning(m_sharpHalServiceName);
            m_wasPlateReaderServiceRunning = IsServiceRunning(m_plateReaderServiceName);

            // An empty string when the service is running, so the message reads either "was
            // running" or "was NOT running".
            string SharpHalRunningMessage = m_wasSharpHalServiceRunning ? string.Empty : "NOT ";
            string PRRunningMessage = m_wasPlateReaderServiceRunning ? string.Empty : "NOT ";
            Log.LogDebug(LoggerSource, $"{m_sharpHalServiceName} was {SharpHalRunningMessage}running, {m_plateReaderServiceName} was {PRRunningMessage}running");
        }

        /// <summary>
        /// Re-registers counter settings with lodctr /R in both system directories, then has WMI
        /// resync its performance classes. A directory that does not exist is logged and skipped by
        /// RunApplication.
        /// </summary>
        private void RebuildPerformanceCountersDB()
        {
            // Windows XP & Windows 7 clients
            RunApplication("lodctr", "/R", @"C:\windows\system32");

            // Windows Server 2003 & Windows 8 clients
            RunApplication("lodctr", "/R", @"C:\windows\sysWOW64");

            // Rebuild WMI perf counters DB
            RunApplication("WINMGMT.EXE", "/RESYNCPERF", @"C:\windows\system32");
        }

        /// <summary>
        /// Stop the Plate Reader and SharpHAL services
        /// </summary>
        private void StopServices()
        {
            Log.LogDebug(LoggerSource, "Making sure the services are stopped...");
            // The plate reader service is stopped before SharpHal, and StartServices starts them
            // again in the reverse order.
            if (m_wasPlateReaderServiceRunning)
            {
                StopService(m_plateReaderServiceName, m_operationTimeout);
                Log.LogDebug(LoggerSource, $"{m_plateReaderServiceName} service stopped.");
            }

            if (m_wasSharpHalServiceRunning)
            {
                StopService(m_sharpHalServiceName, m_operationTimeout);
                Log.LogDebug(LoggerSource, $"{m_sharpHalServiceName} service stopped.");
            }
        }

        /// <summary>
        /// Recreate SharpHal and SharpPlateReader performance counters using Powershell script
        /// </summary>
        /// <returns>True if no errors occured.</returns>
        private bool RecreatePerformanceCounters()
        {
            Log.LogDebug(LoggerSource, "Recreating performance counters...");

            // The script is looked up in the folder of the running assembly, not in the current
            // working directory.
            string folderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string scriptFilePath = Path.Combine(folderPath, "SharpPerfcounterCreation.ps1");

            if (!File.Exists(scriptFilePath))
            {
                Log.LogWarning(LoggerSource, $"Cannot create PlateReader Performance counters: Script file '{scriptFilePath}' is missing");
                return false;
            }

            // The Unrestricted execution policy applies to this PowerShell process only, so the
            // script runs whatever the machine policy is. The path is quoted so that a folder name
            // with spaces stays one argument.
            var args = $"-ExecutionPolicy Unrestricted -File \"{scriptFilePath}\"";
            ProcessStartInfo ps = new ProcessStartInfo("powershell.exe");
            ps.Arguments = args;
            ps.RedirectStandardError = true;
            ps.CreateNoWindow = true;
            // UseShellExecute must be false for standard error redirection to be allowed.
            ps.UseShellExecute = false;

            Process p = new Process();
            p.StartInfo = ps;
            p.Start();

            // Standard error is read to its end before waiting, so a child that fills the pipe
            // buffer cannot block while this process waits for it to exit.
            string commandError = p.StandardError.ReadToEnd();

            p.WaitForExit();
            Log.LogDebug(LoggerSource, $"PowerShell {args} => {commandError}");

            // Any text on standard error counts as failure even when the exit code is 0, for
            // example when the script writes a non-terminating error.
            bool success = p.ExitCode == 0 && string.IsNullOrEmpty(commandError);
            if (!success)
            {
                Log.LogWarning(LoggerSource, $"Cannot create PlateReader Performance counters: Failed to run script file '{args}': {commandError}");
            }
            return success;
        }

        /// <summary>
        /// Run an application and wait for it to finish.
        /// </summary>
        /// <param name="exeName">The executable's name with extension.</param>
        /// <param name="args">The command-line arguments.</param>
        /// <param name="directory">The directory where the executable's file is located.</param>
        /// <returns>True if the application ran successfully. If false, check the log files.</returns>
        private bool RunApplication(string exeName, string args, string directory)
        {
            Log.LogDebug(LoggerSource, $"Running application \"{exeName}\"...");
            // A missing directory returns false without starting anything. On 32-bit Windows there
            // is no sysWOW64, so that call returns false there.
            if (!Directory.Exists(directory))
            {
                Log.LogWarning(LoggerSource, $"Cannot run \"{exeName}\": directory \"{directory}\" does not exist.");
                return false;
            }

            ProcessStartInfo ps = new ProcessStartInfo(Path.Combine(directory, exeName));
            ps.Arguments = args;
            ps.RedirectStandardError = true;
            ps.CreateNoWindow = true;
            ps.UseShellExecute = false;

            Process p = new Process();
            p.StartInfo = ps;
            p.Start();

            string commandError = p.StandardError.ReadToEnd();

            // WaitForExit returns false if the tool is still running after 60 seconds, which makes
            // the call fail.
            bool success = p.WaitForExit(60000); // wait 60s at most
            Log.LogDebug(LoggerSource, $"{exeName} {args} => {commandError}");

            // The &= keeps a false from the wait, so the timeout check, the exit code check and
            // the empty standard error check must all pass.
            success &= p.ExitCode == 0 && commandError.Length == 0;
            if (!success)
            {
                Log.LogWarning(LoggerSource, $"Failed to run \"{exeName} {args}\"");
            }
            return success;
        }

        private void StartServices()
        {
            Log.LogDebug(LoggerSource, "Restarting services (if applicable)...");
            if (m_wasSharpHalServiceRunning)
            {
                StartService(m_sharpHalServiceName, m_operationTimeout);
                Log.LogDebug(LoggerSource, $"{m_sharpHalServiceName} service started.");
            }

            if (m_wasPlateReaderServiceRunning)
            {
                StartService(m_plateReaderServiceName, m_operationTimeout);
                Log.LogDebug(LoggerSource, $"{m_plateReaderServiceName} service started.");
            }
        }

        /// <summary>
        /// Start a service and wait for it to reach the running state while logging a warning if a timeout occurs.
        /// </summary>
        private static void StartService(string serviceName, int timeoutMilliseconds)
        {
            // An unknown service name, a service that cannot start, or a wait that goes past the
            // timeout all throw inside the try and are logged. A failed start therefore never
            // stops the rebuild or the restart of the other service.
            ServiceController service = new ServiceController(serviceName);
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch (Exception e)
            {
                Log.LogWarning(LoggerSource, $"Could not start service '{serviceName}'.", e);
            }
        }

        /// <summary>
        /// Stop a service and wait for it to reach the stopped state while logging a warning if a timeout occurs.
        /// </summary>
        private static void StopService(string serviceName, int timeoutMilliseconds)
        {
            // Failures here are caught and logged in the same way as in StartService, so the
            // rebuild goes on even if a service did not reach the stopped state.
            ServiceController service = new ServiceController(serviceName);
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
            catch (Exception e)
            {
                Log.LogWarning(LoggerSource, $"Could not stop service '{serviceName}'", e);
            }
        }

        /// <summary>
        /// Check if a service is running.
        /// </summary>
        /// <param name="serviceName">The service name</param>
        /// <returns>True if running. False if stopped.</returns>
        private static bool IsServiceRunning(string serviceName)
        {
            ServiceController service = new ServiceController(serviceName);
            try
            {
                // StartPending also counts as running, so a service that is still starting is
                // stopped now and started again afterwards.
                return service.Status == ServiceControllerStatus.Running || service.Status == ServiceControllerStatus.StartPending;
            }
            catch (Exception e)
            {
                // A missing service or a failure to read its status is logged and treated as not
                // running, so the stop and start steps skip that service.
                Log.LogWarning(LoggerSource, $"Could not get service '{serviceName}' status", e);
            }
            return false;
        }
    }
}
