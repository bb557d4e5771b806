/*
 * Runs the updater's startup sequence. Main first points the configuration at the executable's
 * folder. It then refuses to start when the drive holding the data path has less than 10 MB free,
 * or when that free space cannot be determined. Next, when redirection information is found under
 * the data path, it launches the named program and exits instead. Otherwise it runs the service in
 * the current process when interactive or given -run, and otherwise hands it to the service
 * control manager.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Lantedor.Updater.Shared.Configuration;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Services;

namespace Lantedor.Updater
{
    internal static class Program
    {
        private static bool CheckForRedirector()
        {
            var ret = false;
            // The controller lives only for the check. Its constructor builds the service
            // application for process id -1 and hooks the unhandled exception logger until
            // disposal.
            using (var handlerController = new HandlerController())
            {
                try
                {
                    var filePath = UpdaterServiceConfiguration.DataPath;
                    Logger.Instance.WriteInfo(TraceSourceType.UpdaterService, $"Checking whether a redirector is defined in file '{filePath}'...");
                    var resumeInfo = Redirector.GetResumeInfo(filePath);
                    // Null means no redirection is defined, and the service goes on to start
                    // normally.
                    if (resumeInfo == null)
                    {
                        return false;
                    }

                    Logger.Instance.WriteInfo(TraceSourceType.UpdaterService, $"Redirector found for '{resumeInfo.CommandLine}' ({resumeInfo.Host}) : {resumeInfo.EventId} - \"{resumeInfo.Text}\"...");
                    // The whole CommandLine value becomes the file name; no arguments are set, and
                    // no shell or window is used.
                    var p = new ProcessStartInfo(resumeInfo.CommandLine) { UseShellExecute = false, CreateNoWindow = true };
                    Process.Start(p);
                    ret = true;
                }
                catch (Exception e)
                {
                    // Any failure to read the information or start the program is logged and
                    // yields false, so the service starts as usual.
                    Logger.Instance.WriteError(TraceSourceType.UpdaterService, $"Unable to get information about the redirector file '{e.Message}' or to resume the corresponding application.");    
                }
            }
            return ret;
        }

        /// <summary>
        /// Checks if there is at least  10 MB free on the system drive for the Updater Service to start.
        /// </summary>
        /// <remarks>Min 10 MB to ensure the Log file can be saved.</remarks>
        /// <returns><c>True</c> if there is at least 10 MB free; <c>False</c> otherwise.</returns>
        private static bool CheckMinimumDiskSpaceAvailable()
        {
            bool mininumDiskSpaceAvailable;

            const int minDiskSpaceInMb = 10;

            using (var handlerController = new HandlerController())
            {
                var dataPath = UpdaterServiceConfiguration.DataPath;
                // A null path gives a null root and falls back to C:\. For a data path such as
                // D:\Data\Updater, the root checked is D:\.
                var driveRoot = Path.GetPathRoot(dataPath) ?? @"C:\";

                Logger.Instance.WriteInfo(TraceSourceType.UpdaterService, $"Checking whether the {driveRoot} drive has a minimum of {minDiskSpaceInMb} MB...");

                var driveInfo = new DriveInfo(driveRoot);

                // 10 * 1024 * 1024 = 10,485,760 bytes; a drive with exactly that much free space
                // passes.
                mininumDiskSpaceAvailable = driveInfo.AvailableFreeSpace >= minDiskSpaceInMb * 1024 * 1024;

                if (!mininumDiskSpaceAvailable)
                {
                    Logger.Instance.WriteError(TraceSourceType.UpdaterService, $"The service can't start the server because drive '{driveRoot}' does not have at least {minDiskSpaceInMb} MB free.");
                }
            }

            return mininumDiskSpaceAvailable;
        }

        /// <summary>
        /// Tests whether the application is a console one or not.
        /// Because we cannot detect a Windows service, we force to look for
        /// a -run option.
        /// </summary>
        private static void Main(string[] args)
        {
            try
            {
                // Must come before both checks, since each of them reads
                // UpdaterServiceConfiguration.DataPath.
                UpdaterServiceConfiguration.ChangeInstallationPath(AppDomain.CurrentDomain.BaseDirectory);

                if (!CheckMinimumDiskSpaceAvailable())
                {
                    return;
                }
            }
            catch (Exception)
            {
                // Exceptions from the path change or the drive lookup, such as an unknown drive,
                // end here and the process exits without starting.
                Logger.Instance.WriteError("The updater service can't start because we cannot determine the disk free space.");
                return;
            }

            if (CheckForRedirector())
            {
                Logger.Instance.WriteWarning("The updater service won't start because redirection information has been found. Another program started instead.");
                return;
            }

            // The -run match is exact and case-sensitive, so -Run does not count.
            var isApplication = Environment.UserInteractive || args.Any(arg => arg == "-run");
            if (isApplication)
            {
                StartAsApplication();
            }
            else
            {
                StartAsService();
            }
        }

        /// <summary>
        /// Starts the serivce as an application.
        /// </summary>
        private static void StartAsApplication()
        {
            var lantedorUpdater = new LantedorUpdater();
            lantedorUpdater.Start();
            // Blocks the main thread, which keeps the process alive while the service runs on
            // background thread-pool threads.
            lantedorUpdater.WaitForExit();
        }

        /// <summary>
        /// Starts the service as a Windows one.
        /// </summary>
        private static void StartAsService()
        {
            ServiceBase[] servicesToRun = { new LantedorUpdater() };
            ServiceBase.Run(servicesToRun);
        }
    }
}
