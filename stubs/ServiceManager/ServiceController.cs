/*
 * Stand-in for System.ServiceProcess.ServiceController (the Windows service manager), which
 * Mono 6.8 does not implement. Services are plain files in one folder, the LANTEDOR_SERVICES
 * environment variable (default: <temp>/lantedor-services):
 *   <name>.service  the command line that starts the service (its presence means "installed");
 *   <name>.pid      the process id while the service runs (written by Start, removed by Stop).
 * A service with no .service file is unknown: Status throws InvalidOperationException, like
 * Windows for a service that does not exist (inner Win32Exception 1060, ERROR_SERVICE_DOES_NOT_EXIST).
 */
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }

    public class ServiceController : IDisposable
    {
        public ServiceController()
        {
        }

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; set; }

        public string DisplayName
        {
            get { return ServiceName; }
        }

        public static string ServicesFolder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("LANTEDOR_SERVICES");
                return string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "lantedor-services") : folder;
            }
        }

        private string CommandFile
        {
            get { return Path.Combine(ServicesFolder, ServiceName + ".service"); }
        }

        private string PidFile
        {
            get { return Path.Combine(ServicesFolder, ServiceName + ".pid"); }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                if (!File.Exists(CommandFile))
                {
                    throw new InvalidOperationException(string.Format("Service {0} was not found on computer '.'.", ServiceName), new ComponentModel.Win32Exception(1060));
                }

                return GetProcess() != null ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }

        /// <summary>The process of the running service (0 when stopped); read by the WMI stand-in.</summary>
        public int ProcessId
        {
            get
            {
                var process = GetProcess();
                return process == null ? 0 : process.Id;
            }
        }

        public void Start()
        {
            if (Status == ServiceControllerStatus.Running)
            {
                throw new InvalidOperationException(string.Format("Service {0} is already running.", ServiceName));
            }

            var commandLine = File.ReadAllText(CommandFile).Trim();
            var process = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"exec " + commandLine.Replace("\"", "\\\"") + "\"") { UseShellExecute = false });
            File.WriteAllText(PidFile, process.Id.ToString());

            // The service's process is this one's child: waiting for it reaps it as soon as it ends. The wait is
            // taken a second at a time: Mono's exit could hang on a background thread in an endless wait.
            new Thread(() => { while (!process.WaitForExit(1000)) { } }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            if (Status != ServiceControllerStatus.Running)
            {
                throw new InvalidOperationException(string.Format("Service {0} is not running.", ServiceName));
            }

            var process = GetProcess();
            if (process != null)
            {
                var processId = process.Id;
                process.Kill();
                WaitUntilGone(processId, TimeSpan.FromSeconds(30));
            }

            File.Delete(PidFile);
        }

        /// <summary>The stand-in never pauses a service, so, as on Windows, only a stopped one refuses to continue.</summary>
        public void Continue()
        {
            if (Status != ServiceControllerStatus.Running)
            {
                throw new InvalidOperationException(string.Format("Cannot resume {0} service on computer '.'.", ServiceName));
            }
        }

        public void Refresh()
        {
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            WaitForStatus(desiredStatus, TimeSpan.MaxValue);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var stopwatch = Stopwatch.StartNew();
            while (Status != desiredStatus)
            {
                if (stopwatch.Elapsed > timeout)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }

                Thread.Sleep(250);
            }
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Like the service manager, Stop returns once the service's process is gone, reaped by its
        /// parent (polled: Mono's WaitForExit does not wait for a process it did not start).
        /// </summary>
        private static void WaitUntilGone(int processId, TimeSpan timeout)
        {
            var stopwatch = Stopwatch.StartNew();
            while (stopwatch.Elapsed < timeout)
            {
                try
                {
                    Process.GetProcessById(processId);
                }
                catch (ArgumentException)
                {
                    return;
                }

                Thread.Sleep(100);
            }
        }

        /// <summary>A killed process its parent has not reaped yet (state Z in /proc) has ended.</summary>
        private static bool IsZombie(int processId)
        {
            try
            {
                var stat = File.ReadAllText("/proc/" + processId + "/stat");
                var end = stat.LastIndexOf(')');
                return end > 0 && end + 2 < stat.Length && stat[end + 2] == 'Z';
            }
            catch (DirectoryNotFoundException)
            {
                // The process is gone altogether.
                return true;
            }
            catch (FileNotFoundException)
            {
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        private Process GetProcess()
        {
            if (!File.Exists(PidFile))
            {
                return null;
            }

            int pid;
            if (!int.TryParse(File.ReadAllText(PidFile).Trim(), out pid))
            {
                return null;
            }

            try
            {
                var process = Process.GetProcessById(pid);
                return process.HasExited || IsZombie(pid) ? null : process;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
