/*
 * Runs a firmware and driver update session from the command line. Main builds the runner, and Run
 * parses the arguments and sets up logging. In a report mode it writes a version list or manifest
 * and exits; otherwise it performs the update. An update checks the platform, records progress,
 * puts SharpHal into update mode, stops the plate reader service, then reads each active updater's
 * state and confirms. It next runs UpdateComponents in a retry loop that refreshes the cached
 * statuses after every try. The run ends by terminating the process through Environment.Exit,
 * mostly via CleanupAndExit, with code 0 on success and 1 on failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Lantedor.Sharp.Firmware.Helpers;
using Lantedor.Sharp.Firmware.Updaters;
using Microsoft.Win32;

namespace Lantedor.Sharp.Firmware
{
    // ////////+=+=+=+=+//////////+=+=+=+=+//////////+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=

    class UpdateRunner
    {
        // ////////+=+=+=+=+//////////+=+=+=+=+//////////+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=

        // Command line arguments
        bool m_isInteractive;
        /// <summary>
        /// Set by /Y; lets ConfirmProceed return at once without reading the console.
        /// </summary>
        bool m_isAlreadyConfirmed;
        /// <summary>
        /// Set by /J, /R, /REGEN and /MANIF; when set, ParseCommandArgs does not fill the active
        /// list with every available updater, so a report option without /J leaves the active list
        /// empty.
        /// </summary>
        bool m_hasUpdaterOverride;
        bool m_noFileLog;
        /// <summary>
        /// When true, Run writes a report or manifest and exits before any system change is made,
        /// and IsAlreadyRunning tolerates another instance.
        /// </summary>
        bool m_reportVersions;
        bool m_rebuildManifest;
        bool m_updatedManifest;
        /// <summary>
        /// Set by /FORCE and passed to each RefreshState; Run turns it off after a failed try.
        /// </summary>
        bool m_forceUpdate;
        /// <summary>
        /// Set by /NOREBOOT; a requested reboot is then reported back as blocked instead of
        /// performed.
        /// </summary>
        bool m_dontReboot;

        // Update-time components
        private bool m_illuminatorEnabled = true;
        /// <summary>
        /// Updaters run in this list's order: the order of the /J options given, or otherwise the
        /// constructor's order of the available list.
        /// </summary>
        readonly List<IComponentUpdater> m_activeUpdatersList = new List<IComponentUpdater>();
        /// <summary>
        /// Every updater this program knows; ReportVersions always walks this list, whatever /J
        /// selected.
        /// </summary>
        readonly List<IComponentUpdater> m_availUpdatersList = new List<IComponentUpdater>();
        readonly string m_executableName;
        readonly string m_updaterLocation;

        ILogStream m_logStream;
        UpdateProgress m_updateProgress;
        DeployStatus m_deployStatus;
        List<CachedStatus> m_cachedStatusList;
        /// <summary>
        /// Counts from the latest RefreshCachedStatus; their sum is the number of components that
        /// still need an update.
        /// </summary>
        uint m_safeCount;
        uint m_unsafeCount;

        /// <summary>
        /// Cleared by /NWP; gates the BIOS write-protect step after a CMU update.
        /// </summary>
        bool m_enableBiosWriteProtect = true;

        /// <summary>
        /// Bounds both the BIOS write-protect attempts and the number of update tries in Run.
        /// </summary>
        private const uint MaxTryCount = 5;

        UpdateRunner()
        {
            // Initialize state
            var assembly = Assembly.GetExecutingAssembly();
            // The executable's name is used for the single-instance check, the log and progress
            // file names, and the usage text.
            m_executableName = assembly.GetName().Name;
            // The progress file and Versions.txt are placed in this folder, beside the executable.
            m_updaterLocation = Path.GetDirectoryName(assembly.Location);

            // Initialize component updater list
            m_availUpdatersList.Add(new CmuDriverUpdater());
            // The add order sets the default update order, so the first four entries run before
            // the firmware updaters that follow.
            m_availUpdatersList.Add(new WinPCapUpdater());
            m_availUpdatersList.Add(new FpgaFlashDriverUpdater());
            m_availUpdatersList.Add(new QuanevikDriverUpdater());
            m_availUpdatersList.Add(new CmuUpdater());
            m_availUpdatersList.Add(new PmuUpdater());
            m_availUpdatersList.Add(new SharpHalUpdater());
            m_availUpdatersList.Add(new EvoFpgaUpdater());
        }

        /// <summary>
        /// Options match case-insensitively, but the path after /S: and the name after /J: keep
        /// their case. The first unknown option or unmatched /J name prints a message and exits
        /// with code 1, before any logging exists. Order matters between /REGEN and /MANIF: '/REGEN
        /// /MANIF' clears the rebuild flag, while '/MANIF /REGEN' leaves both set and Run then
        /// regenerates.
        /// </summary>
        void ParseCommandArgs(IEnumerable<string> args)
        {
            var bad = false;
            string statusFileName = null;

            m_isInteractive = true;
            m_reportVersions = false;
            m_rebuildManifest = false;
            m_updatedManifest = false;
            m_forceUpdate = false;
            m_dontReboot = false;

            foreach (var arg in args)
            {
                if (arg.ToUpperInvariant().StartsWith("/S:"))
                {
                    m_isInteractive = false;
                    // Substring(3) drops the three-character prefix, so '/s:C:\out.txt' yields
                    // 'C:\out.txt'.
                    statusFileName = arg.Substring(3);
                }
                else if (arg.ToUpperInvariant() == "/M")
                {
                    // /M gives a non-interactive run without a deploy status file.
                    m_isInteractive = false;
                }
                else if (arg.ToUpperInvariant() == "/P") // Not used anymore, only keep for backward compatibility
                {
                }
                else if (arg.ToUpperInvariant() == "/Y")
                {
                    m_isAlreadyConfirmed = true;
                }
                else if (arg.ToUpperInvariant() == "/FORCE")
                {
                    m_forceUpdate = true;
                }
                else if (arg.ToUpperInvariant() == "/NOREBOOT")
                {
                    m_dontReboot = true;
                }
                else if (arg.ToUpperInvariant() == "/REGEN")
                {
                    m_rebuildManifest = true;
                    m_reportVersions = true;
                    m_hasUpdaterOverride = true;
                }
                else if (arg.ToUpperInvariant() == "/MANIF")
                {
                    m_updatedManifest = true;
                    m_rebuildManifest = false;
                    m_reportVersions = true;
                    m_hasUpdaterOverride = true;
                }
                else if (arg.ToUpperInvariant() == "/R")
                {
                    m_reportVersions = true;
                    m_hasUpdaterOverride = true;
                }
                else if (arg.ToUpperInvariant() == "/NWP")
                {
                    // Only changes what UpdateComponents does after a CMU update; the
                    // write-protect call is then skipped and logged.
                    m_enableBiosWriteProtect = false;
                }
                else if (arg.ToUpperInvariant().StartsWith("/J:"))
                {
                    m_hasUpdaterOverride = true;
                    // The name must equal the updater's class name exactly, such as /J:CmuUpdater;
                    // the display Name property is not compared.
                    var updaterName = arg.Substring(3);
                    var countBefore = m_activeUpdatersList.Count;

                    foreach (var item in m_availUpdatersList)
                    {
                        if (item.GetType().Name == updaterName)
                        {
                            // Repeating the same /J option adds the updater again, so it would run
                            // twice in each try.
                            m_activeUpdatersList.Add(item);
                        }
                    }

                    // An unchanged count means no class matched, which is treated as a usage
                    // error.
                    if (m_activeUpdatersList.Count != countBefore)
                    {
                        continue;
                    }

                    Console.WriteLine("Unknown updater: {0}", updaterName);
                    bad = true;
                    break;
                }
                else if (arg.ToUpperInvariant() == "/NOFILELOG")
                {
                    m_noFileLog = true;
                }
                else
                {
                    Console.WriteLine(
                        "Usage: {0} [/?] [/M] [/Y] [/R] [/S:PATH] [/J:UPDATER] [/FORCE] [/NOREBOOT] [/NWP]", m_executableName);
                    bad = true;
                    break;
                }
            }

            // Checked only after the loop, so /R, /REGEN or /MANIF have already set
            // m_reportVersions and can run next to another instance.
            if (bad || IsAlreadyRunning())
            {
                Console.WriteLine("Aborting.");
                Environment.Exit(1);
            }

            if (statusFileName != null)
            {
                try
                {
                    // If creation throws, the run ends as failed, and since m_deployStatus stays
                    // null no status value is written.
                    m_deployStatus = new DeployStatus(statusFileName);
                }
                catch
                {
                    Console.WriteLine("Can't write to deploy status file");
                    CleanupAndExit(false);
                }
            }

            // By default, force running all updaters
            if (m_activeUpdatersList.Count == 0 && !m_hasUpdaterOverride)
            {
                foreach (var item in m_availUpdatersList)
                {
                    m_activeUpdatersList.Add(item);
                }
            }
        }

        /// <summary>
        /// Until InitializeLoggers creates m_logStream, messages go to the console only.
        /// </summary>
        void Log(string message)
        {
            if (m_logStream != null)
                m_logStream.WriteLine(message);
            else
                Console.WriteLine(message);
        }

        void Log(string format, params object[] args)
        {
            if (m_logStream != null)
                m_logStream.WriteLine(string.Format(format, args));
            else
                Console.WriteLine(format, args);
        }

        /// <summary>
        /// Starts or stops each listed service through ServiceHelper; the first exception ends the
        /// loop and is only logged, so this never fails the run.
        /// </summary>
        void SetPlateReaderServicesRunningStatus(bool wantRunning)
        {
            try
            {
                var platereaders = new[]
                {
                    "LantedorPlateReader",
                };

                // Stop PlateReader because it uses COM port
                foreach (var platereader in platereaders)
                {
                    ServiceHelper.SetRunningStatus(m_logStream, platereader, wantRunning);
                }
            }
            catch
            {
                Log("No PlateReader found to stop");
                // Failure to stop a service does not affect success of a run
            }
        }

        /// <summary>
        /// Undoes the session setup and terminates the process, so it never returns. Progress is
        /// cleaned up only on success, which leaves it in place after a failed run. Status mapping:
        /// success with a blocked reboot gives OK_REBOOT, success otherwise OK, and any failure
        /// FAIL. While a reboot is pending, the plate reader service is left stopped.
        /// </summary>
        void CleanupAndExit(bool globalSuccess, bool globalRebootBlocked = false)
        {
            if (globalSuccess)
            {
                if (m_updateProgress != null)
                {
                    m_updateProgress.CleanUp();
                }
            }

            // Give back the SharpHal in non-maintenance mode
            RegisterUpdateRunner(false);

            if (!globalRebootBlocked)
            {
                // -------->>>>>>>>>
                // Restart services BEFORE writing the status file.
                // The status file may trigger silent kill of the service boss!
                SetPlateReaderServicesRunningStatus(true);
                // <<<<<<<<<<-------
            }

            if (m_deployStatus != null)
            {
                var status = globalSuccess
                    ? globalRebootBlocked
                        ? DeployStatusValue.OK_REBOOT
                        : DeployStatusValue.OK
                    : DeployStatusValue.FAIL;

                Log("Deploy status value is {0}", status);
                m_deployStatus.Value = status;
            }

            if (globalRebootBlocked)
            {
                Log("Unit must be restarted to apply the updates! Platereader is not restarted. Use: \"shutdown -s -t 0\" ");
            }
            else
            {
                Log("Done.");
            }

            Exit(globalSuccess);
        }

        void Exit(bool globalSuccess)
        {
            Environment.Exit(globalSuccess ? 0 : 1);
        }

        /// <summary>
        /// With active true, switches the status LED to update mode and turns off the health
        /// monitor and the watchdog; false reverses all three. Every exception, including one from
        /// starting the service, is logged and swallowed, so callers continue either way.
        /// UpdateComponents calls it again after several component updates so update mode is
        /// reapplied.
        /// </summary>
        void RegisterUpdateRunner(bool active)
        {
            try
            {
                SharpHalHelper.EnsureServiceStarted(m_logStream);
                using (var h = new SharpHalHelper())
                {
                    if (active)
                    {
                        Log("Registering updater with {0}", "SharpHal");
                        h.Exec("SetStatusLedUpdateMode(true)");
                        h.Exec("SetEnableHealthMonitor(false)");
                        h.Exec("SetEnableWatchdog(false)");
                    }
                    else
                    {
                        Log("Deregistering updater with {0}", "SharpHal");
                        h.Exec("SetStatusLedUpdateMode(false)");
                        h.Exec("SetEnableHealthMonitor(true)");
                        h.Exec("SetEnableWatchdog(true)");
                    }
                }
            }
            catch (Exception e)
            {
                Log("Could not communicate with {0} (Exception: {1})", "SharpHal", e);
            }
        }

        /// <summary>
        /// Makes up to MaxTryCount (5) attempts to send SetBiosWriteEnable(true) and returns true
        /// as soon as one Exec completes without throwing; each attempt first makes sure SharpHal
        /// is started.
        /// </summary>
        bool EnableBiosWriteProtect()
        {
            bool operationSuccess = false;
            for (var retryCounter = 0; retryCounter < MaxTryCount; retryCounter++)
            {
                try
                {
                    SharpHalHelper.EnsureServiceStarted(m_logStream);

                    using (var h = new SharpHalHelper())
                    {
                        Log("Enabling Bios Write Protect");
                        h.Exec("SetBiosWriteEnable(true)");
                        operationSuccess = true;
                        break;
                    }
                }
                catch (Exception e)
                {
                    Log("Could not communicate with {0} while Enabling write protect (Exception: {1})", "SharpHal", e);
                }

                // Wait 3 seconds and try again if not exceeded retry count
                if (retryCounter < (MaxTryCount - 1))
                {
                    Log("Retry {0} of {1}: enable Bios Write Protect", retryCounter, MaxTryCount);
                    System.Threading.Thread.Sleep(3000);
                }
            }

            if(!operationSuccess)
            {
                Log("Max number of retries reached (Enabling write protect)");
            }

            return operationSuccess;
        }

        /// <summary>
        /// Must follow ParseCommandArgs, which decides /NOFILELOG and /S or /M and fills the active
        /// updater list that receives the stream.
        /// </summary>
        void InitializeLoggers()
        {
            if (m_noFileLog)
            {
                m_logStream = new LogStreamConsole();
            }
            else
            {
                // Falls back from E:\logs to the root of E: and then to D:\; the file is named
                // after the executable with a .log extension.
                var logFolder = @"E:\logs";
                if (!Directory.Exists(logFolder))
                {
                    logFolder = @"E:\";
                    if (!Directory.Exists(logFolder))
                    {
                        logFolder = @"D:\";
                    }
                }

                var logFileName = Path.Combine(logFolder, m_executableName + ".log");
                m_logStream = new LogStreamFileAndConsole(m_isInteractive, logFileName);
            }

            // Each component updater has a Log() member function
            // The base function behavior redirects to the LogStream associated with the Updater
            foreach (var item in m_activeUpdatersList)
            {
                // All active updaters share this one stream, so their output lands in the same
                // log.
                item.LogStream = m_logStream;
            }
        }

        /// <summary>
        /// Must run before DetectStateAndConfirm, PrintComponentsToUpdate and UpdateComponents,
        /// which all read m_updateProgress; failure to create the progress file ends the run as
        /// failed.
        /// </summary>
        void InitializeUpdate()
        {
            // Make sure that progress is tracked as of the very start of the update
            // so that FWUpdate can be restarted cleanly by other means (e.g. OS upgrade)
            Log("Initializing updater state");
            var progressFileName = Path.Combine(m_updaterLocation, m_executableName + ".progress");
            try
            {
                // This ctor reinitializes progress, starting a new session cleanly
                m_updateProgress = new UpdateProgress(progressFileName);
            }
            catch
            {
                Log("Can't create progress file at {0}", progressFileName);
                // Ends the process, so RegisterUpdateRunner(true) below is reached only when the
                // progress file exists.
                CleanupAndExit(false);
            }

            // Grab the SharpHal while updating firmware
            RegisterUpdateRunner(true);
        }

        /// <summary>
        /// Rebuilds the snapshot and both counters from scratch, so a call after each try reflects
        /// only the latest state. Each active updater re-evaluates itself with the current force
        /// flag. Only SafeUpdatePossible and UnsafeUpdatePossible are counted, so components that
        /// are UpToDate or RequiresManualUpdate add nothing.
        /// </summary>
        void RefreshCachedStatus()
        {
            m_cachedStatusList = new List<CachedStatus>();
            m_safeCount = 0;
            m_unsafeCount = 0;

            Log("--- [ Detecting component current status ] ---");

            foreach (var item in m_activeUpdatersList)
            {
                item.RefreshState(m_forceUpdate);
                m_cachedStatusList.Add(new CachedStatus(item.Name, item.InstalledVersion, item.AvailableVersion, item.CurrentStatus));

                if (item.CurrentStatus == UpdateStatus.SafeUpdatePossible)
                {
                    m_safeCount++;
                }
                else if (item.CurrentStatus == UpdateStatus.UnsafeUpdatePossible)
                {
                    m_unsafeCount++;
                }
            }
        }

        /// <summary>
        /// Prints the cached snapshot, not live updater state, in padded columns; longer values
        /// push later columns right rather than being cut.
        /// </summary>
        void PrintComponentsToUpdate()
        {
            Console.WriteLine();
            Console.WriteLine("{0,-23} {1,-10} {2,-10} {3,-30}", "COMPONENT", "INSTALL", "AVAIL", "STATUS");
            Console.WriteLine("-------------------------------------------------------------------------------");

            foreach (var item in m_cachedStatusList)
            {
                Console.Write("{0,-23} ", item.Name);
                Console.Write("{0,-10} ", item.InstalledVersion);
                Console.Write("{0,-10} ", item.AvailableVersion);
                Console.WriteLine("{0,-30}", item.CurrentStatus);
            }

            Console.WriteLine("-------------------------------------------------------------------------------");
            // The total is safe plus unsafe updates, shown with the try count kept in the progress
            // file.
            Console.WriteLine("Total components to update: {0} (try #{1})", m_safeCount + m_unsafeCount,
                              m_updateProgress.TotalTries);
        }

        /// <summary>
        /// Any answer that starts with y after trimming and lowercasing proceeds, such as ' Yes'.
        /// An empty line, end of input (null) or any other answer ends the run as failed.
        /// </summary>
        void ConfirmProceed()
        {
            if (m_isAlreadyConfirmed)
            {
                return;
            }

            Console.Write("Do you wish to proceed? [y/N] ");
            var line = Console.ReadLine();
            Console.WriteLine();

            if (line == null || !line.Trim().ToLowerInvariant().StartsWith("y"))
            {
                Log("Aborting update");
                CleanupAndExit(false);
            }
        }

        /// <summary>
        /// Writes DoReport under HKLM as a DWORD, 1 when enabled and 0 otherwise; any exception is
        /// logged and does not stop the update.
        /// </summary>
        void SetMicrosoftErrorReporting(bool enabled)
        {
            try
            {
                Log("Disabling Microsoft Error Reporting");

                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\PCHealth\ErrorReporting", "DoReport", enabled ? 1 : 0,
                                  RegistryValueKind.DWord);
            }
            catch (Exception e)
            {
                Log("Error: " + e.Message);
            }
        }

        /// <summary>
        /// The matching process list includes this instance, so a length above 1 means another copy
        /// is running; report modes skip the check.
        /// </summary>
        bool IsAlreadyRunning()
        {
            var runningProcesses = Process.GetProcessesByName(m_executableName);
            if (runningProcesses.Length > 1 && !m_reportVersions)
            {
                Console.WriteLine("Another instance of {0} appears to be running", m_executableName);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Report modes end inside the first branch. The update path continues through
        /// DetectStateAndConfirm, which may end the process when nothing is pending, the user
        /// declines, or non-interactive rules forbid going on.
        /// </summary>
        void Run(string[] args)
        {
            bool globalSuccess;
            var globalRebootRequested = false;

            // Evaluate command line and logging sequence. No system changes are made up to here
            ParseCommandArgs(args);
            InitializeLoggers();
            LogCommandArgs(args);

            // Manifest options can just regenerate sha1 and leave the program
            if (m_reportVersions)
            {
                if (m_rebuildManifest)
                {
                    var manifestParser = new ManifestXmlParser();
                    var result = manifestParser.UpdateSha1OnManifest();
                    if (result == 0)
                    {
                        Log("Manifest.xml successfully regenerated.");
                        globalSuccess = true;
                    }
                    else
                    {
                        Log("Failed to regenerate Manifest.xml. Error: " + result);
                        globalSuccess = false;
                    }
                    
                }
                else if (m_updatedManifest)
                {
                    var manifestParser = new ManifestXmlParser();
                    var result = manifestParser.UpdateFilesOnManifest();
                    if (result == 0)
                    {
                        Log("Manifest.xml successfully updated.");
                        globalSuccess = true;
                    }
                    else
                    {
                        Log("Failed to update Manifest.xml. Error: " + result);
                        globalSuccess = false;
                    }
                }
                else
                {
                    globalSuccess = ReportVersions();
                }

                Exit(globalSuccess);
                return; // Prevent executing the finalization and cleanup step when an exit has already been called.
            }

            // Check platform
            CheckPlatformCompatibility();

            // Optional config (does not affect normal update process)
            SetMicrosoftErrorReporting(false);

            // Check disk parameters when starting firmware update in interactive mode (after successful deployment)
            if (m_isInteractive)
            {
                Log("Starting {0} in interactive mode", m_executableName);
                // Disk parameters are checked only in interactive runs, that is without /S or /M.
                DiskHelper.CheckAndUpdateDiskParameters(m_logStream);
            }

            if (m_deployStatus != null)
            {
                Log("Using status filename {0}", m_deployStatus.FileName);
            }

            // Does not affect normal update process
            InitializeUpdate();

            // Configuration steps to enable firmware upload
            SetPlateReaderServicesRunningStatus(false);
            // May terminate the process; if it returns, at least one component has a safe or
            // unsafe update pending.
            DetectStateAndConfirm();

            // Update
            do
            {
                bool rebootRequested;
                // The out value is true only when a reboot was requested and /NOREBOOT blocked it;
                // OR-ing keeps a blocked reboot from any try for the final status.
                globalSuccess = UpdateComponents(out rebootRequested);
                globalRebootRequested |= rebootRequested;

                // The loop repeats while the try failed and TotalTries, read after this increment,
                // is at most 5; for example a count of 5 allows one more try and 6 stops.
                m_updateProgress.IncrementTotalTries();
                if (!globalSuccess && m_forceUpdate)
                {
                    Log("Next re-try will be with Force=off");
                    // Later tries, and the status refresh just below, run with force off.
                    m_forceUpdate = false;
                }

                // Refreshed after every try, including the last, so the next UpdateComponents acts
                // on current statuses.
                RefreshCachedStatus();
            } while (!globalSuccess && m_updateProgress.TotalTries <= MaxTryCount);

            // Conclusion
            FinalizeUpdate(globalSuccess, globalRebootRequested);
        }

        void LogCommandArgs(string[] args)
        {
            // Arguments are joined with spaces; an empty list is logged as '(empty)'.
            var commandLineParameters = args.Length == 0 ? "(empty)" : string.Join(" ", args);
            var assemblyLocation = Assembly.GetExecutingAssembly().Location;
            // The version logged is the executable's file version.
            Log("--- [ {0} v{1} ] ---", m_executableName, FileVersionInfo.GetVersionInfo(assemblyLocation).FileVersion);
            Log("Command line arguments: " + commandLineParameters);
        }

        /// <summary>
        /// Passes only when the executable's file major version is 12 and the machine reports
        /// exactly 4 logical processors; otherwise the run ends as failed.
        /// </summary>
        void CheckPlatformCompatibility()
        {
            var assembly = Assembly.GetExecutingAssembly().Location;
            var major = FileVersionInfo.GetVersionInfo(assembly).FileMajorPart;

            if ((major == 12 && Environment.ProcessorCount == 4)
                )
            {
                return; // Compatible platform found
            }

            Log("");
            Log("*** ERROR ***");
            Log("This updater package is not compatible with this platform!");
            Log("Aborting.");
            Log("");
            CleanupAndExit(false);
        }

        /// <summary>
        /// Lists every available updater's files, not just /J selections, in the log and appended
        /// to Versions.txt as pipe-separated lines of component, file, version and validity.
        /// Returns true only when the whole block completes. On any exception it prints a console
        /// notice and returns false, and lines written before the error may remain.
        /// </summary>
        bool ReportVersions()
        {
            var fileName = Path.Combine(m_updaterLocation, "Versions.txt");
            var result = false;
            try
            {
                using (var versionReport = File.AppendText(fileName))
                {
                    Log("-----------------------------------------------------------------------------");
                    Log("{0,-23} {1,-32} {2,-12} {3,-8}", "Component Name", "File Name", "File Version", "IsValid?");
                    foreach (var item in m_availUpdatersList)
                    {
                        var versionStringList = item.ListAvailableFileVersions();
                        foreach (var version in versionStringList)
                        {
                            Log("{0,-23} {1,-32} {2,-12} {3,-6}", version.ComponentName, version.FileName,
                                version.FileVersion, version.Valid);
                            versionReport.WriteLine(version.ComponentName + "|" + version.FileName + "|" + version.FileVersion + "|" + version.Valid.ToString());
                        }
                    }

                    versionReport.Flush();
                    Log("-----------------------------------------------------------------------------");
                }

                result = true;
            }
            catch (Exception)
            {
                Console.WriteLine();
                Console.WriteLine("===FwUpdate version report failed===");
                Console.WriteLine();
            }

            return result;
        }

        /// <summary>
        /// Interactive runs print the table, warn when any pending update is unsafe, then ask to
        /// proceed. Non-interactive runs end as failed when every pending update is unsafe or
        /// TotalTries already exceeds 5; otherwise they go on without prompting, and
        /// UpdateComponents then skips the unsafe items. With nothing pending the run ends as a
        /// success.
        /// </summary>
        void DetectStateAndConfirm()
        {
            RefreshCachedStatus();

            if (m_safeCount + m_unsafeCount > 0)
            {
                if (m_isInteractive)
                {
                    PrintComponentsToUpdate();

                    if (m_unsafeCount > 0)
                    {
                        Console.WriteLine();
                        Console.WriteLine("*** WARNING ***");
                        Console.WriteLine("This firmware update can leave your system in a potentially unusable state");
                        Console.WriteLine("if interrupted (by a power loss for example) before it completes by itself");
                        Console.WriteLine();
                        Console.WriteLine("Note that you may lose your connection to the Sharp during this procedure");
                        Console.WriteLine();
                    }

                    ConfirmProceed();
                }
                else if (m_safeCount == 0)
                {
                    Log("All remaining updates are unsafe, skipping in non-interactive mode");
                    Log("*** Please apply updates manually ***");
                    Log("Non-GPIO firmware to update ({0} components)", m_unsafeCount);
                    CleanupAndExit(false);
                }
                else if (m_updateProgress.TotalTries > MaxTryCount)
                {
                    Log("Max number of retries reached");
                    CleanupAndExit(false);
                }
            }
            else
            {
                Log("Nothing to do");
                CleanupAndExit(true);
            }
        }

        // ////////+=+=+=+=+//////////+=+=+=+=+//////////+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=

        [DllImport("kernel32.dll", ExactSpelling = true)]
        internal static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);

        /// <summary>
        /// Matches a TOKEN_PRIVILEGES block with one entry: privilege count, 64-bit LUID and
        /// attribute flags; Pack = 1 keeps the fields adjacent with no padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct TokPriv1Luid
        {
            public int Count;

            public long Luid;

            public int Attr;
        }

        internal const int SePrivilegeEnabled = 0x00000002;

        internal const int TokenQuery = 0x00000008;

        internal const int TokenAdjustPrivileges = 0x00000020;

        internal const string SeShutdownName = "SeShutdownPrivilege";

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool AdjustTokenPrivileges(IntPtr htok, bool disall, ref TokPriv1Luid newst, int len, IntPtr prev, IntPtr relen);

        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool ExitWindowsEx(int flg, int rea);

        /// <summary>
        /// Flag values for ExitWindowsEx; this code passes only EwxShutdown.
        /// </summary>
        internal const int EwxLogoff = 0x00000000;
        internal const int EwxShutdown = 0x00000001;
        internal const int EwxReboot = 0x00000002;
        internal const int EwxForce = 0x00000004;
        internal const int EwxPoweroff = 0x00000008;
        internal const int EwxForceifhung = 0x00000010;

        /// <summary>
        /// Enables SeShutdownPrivilege on this process's token, which ExitWindowsEx needs to shut
        /// the system down, then calls ExitWindowsEx with the given flags and reason 0 and returns
        /// its result.
        /// </summary>
        bool DoExitWin(int flg)
        {
            bool ok;
            TokPriv1Luid tp;
            var hproc = GetCurrentProcess();
            var htok = IntPtr.Zero;
            ok = OpenProcessToken(hproc, TokenAdjustPrivileges | TokenQuery, ref htok);
            // A count of 1 tells AdjustTokenPrivileges the struct holds a single privilege, whose
            // LUID LookupPrivilegeValue fills in next.
            tp.Count = 1;
            tp.Luid = 0;
            tp.Attr = SePrivilegeEnabled;
            ok = LookupPrivilegeValue(null, SeShutdownName, ref tp.Luid);
            ok = AdjustTokenPrivileges(htok, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
            ok = ExitWindowsEx(flg, 0);
            return ok;
        }

        /// <summary>
        /// Runs the shutdown command with '/s /t 0' in a hidden window, waits for it to finish and
        /// returns its exit code.
        /// </summary>
        private static int Reboot()
        {
            using (var process = new Process())
            {
                var startInfo = process.StartInfo;
                startInfo.Arguments = "/s /t 0";
                startInfo.RedirectStandardOutput = true;
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.FileName = "shutdown";

                process.Start();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Runs one pass over the active updaters, using the statuses from the last
        /// RefreshCachedStatus. Returns true only if every updater that ran succeeded and no unsafe
        /// item was skipped. The out value is true only when some updater asked for a reboot and
        /// /NOREBOOT prevents it.
        /// </summary>
        bool UpdateComponents(out bool rebootBlocked)
        {
            var globalRebootRequested = false;
            var globalSuccess = true;
            var globalIllumResetRequested = false;
            rebootBlocked = false;

            Log("Starting update process (try #{0})", m_updateProgress.TotalTries);                
            foreach (var item in m_activeUpdatersList)
            {
               // A skipped unsafe item still counts as a failure, which keeps Run's retry loop
               // going until its limit.
               if (!m_isInteractive && item.CurrentStatus == UpdateStatus.UnsafeUpdatePossible)
                {
                    Log("Skipping {0} in non-interactive mode (potentially unsafe operation)", item.Name);
                    globalSuccess = false;
                    continue;
                }
               
                if (item.CurrentStatus == UpdateStatus.UpToDate
                    || item.CurrentStatus == UpdateStatus.RequiresManualUpdate)
                {
                    continue;
                }

                // SharpHal is stopped while these two driver updaters run, then started and
                // re-registered just after, so update mode holds again for the remaining items.
                if (item.GetType() == typeof(CmuDriverUpdater) ||
                    item.GetType() == typeof(QuanevikDriverUpdater))
                {
                    SharpHalHelper.EnsureServiceStopped(m_logStream);
                }

                if (item.GetType() == typeof(CmuUpdater))
                {
                    // Get Illumiator status before performing update
                    try
                    {
                        // If this throws, m_illuminatorEnabled keeps its previous value, initially
                        // true, so the illuminator is switched on after the update anyway.
                        m_illuminatorEnabled = CmuUpdater.GetIllumStatus();
                    }
                    catch
                    {
                        Log("Could not get Illuminator status. CMU not responding");
                    }
                }

                bool deviceRebootRequested;
                // A failure here does not stop the pass; it is folded into globalSuccess below and
                // the remaining updaters still run.
                var success = item.PerformUpdate(m_isInteractive, out deviceRebootRequested);

                if (item.GetType() == typeof(CmuDriverUpdater) ||
                    item.GetType() == typeof(QuanevikDriverUpdater))
                {
                    SharpHalHelper.EnsureServiceStarted(m_logStream);
                    RegisterUpdateRunner(true);
                }
                
                if (item.GetType() == typeof(SharpHalUpdater) ||
                    item.GetType() == typeof(WinPCapUpdater))
                {
                    RegisterUpdateRunner(true);
                }

                if (item.GetType() == typeof(CmuUpdater))
                {
                    // Waits 3 seconds after the CMU update before re-registering with SharpHal and
                    // talking to the CMU again.
                    System.Threading.Thread.Sleep(3000);
                    RegisterUpdateRunner(true);
                    // Marks that a CMU update ran; this gates the BIOS write-protect step after
                    // the loop.
                    globalIllumResetRequested = true;

                    // If status was Illuminator ON, re-enable macro turning it On
                    try
                    {
                        if (m_illuminatorEnabled)
                        {
                            Log("Re-Enabling Illuminator");
                            CmuUpdater.EnableIllum();
                        }
                    }
                    catch
                    {
                        Log("Could not Enable Illuminator. CMU not responding");
                    }
                }

                globalSuccess &= success;
                globalRebootRequested |= deviceRebootRequested;
            }

            //Enable BIOS write protect if we updated CMU.
            if (globalIllumResetRequested)
            {
                if (m_enableBiosWriteProtect)
                {
                    // A failure is only logged inside and does not change this try's result.
                    EnableBiosWriteProtect();
                }
                else
                {
                    Log("BIOS Write Protect status not changed");
                }
            }

            if (globalRebootRequested)
            {
                // Tries ExitWindowsEx first; if that call returns or throws, the console shutdown
                // command is tried, and each outcome is logged.
                if (!m_dontReboot)
                {
                    var exitCode = -1;
                    var res = false;

                    Log("Rebooting unit");
                    try
                    {
                        res = DoExitWin(EwxShutdown);
                    }
                    catch (Exception exception)
                    {
                        Log("ExitWindows throw: " + exception);
                    }

                    Log("ExitWindows failed: Returned: " + res + ". Trying console Shutdown");
                    try
                    {
                        exitCode = Reboot();
                    }
                    catch (Exception exception)
                    {
                        Log("Reboot throw: " + exception);
                    }
                    Log("Reboot failed: Returned: " + exitCode);
                }
                else
                {
                    // With /NOREBOOT the pending reboot is reported back instead, which leads to
                    // OK_REBOOT and leaves the plate reader service stopped.
                    rebootBlocked = true;
                }
            }

            return globalSuccess;
        }

        /// <summary>
        /// Always ends the process; failure here means the retry loop stopped at its try limit.
        /// </summary>
        void FinalizeUpdate(bool globalSuccess, bool globalRebootBlocked)
        {
            if (!globalSuccess)
            {
                Log("Giving up, too many tries.");
            }
            else
            {
                Log("All done, update successful.");
            }

            CleanupAndExit(globalSuccess, globalRebootBlocked);
        }

        // ////////+=+=+=+=+//////////+=+=+=+=+//////////+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=

        class CachedStatus
        {
            /// <summary>
            /// CachedStatus holds a read-only copy of one updater's name, versions and status,
            /// taken at refresh time for printing.
            /// </summary>
            readonly string m_name;
            readonly string m_installedVersion;
            readonly string m_availableVersion;
            readonly UpdateStatus m_currentStatus;

            public string Name { get { return m_name; } }
            public string InstalledVersion { get { return m_installedVersion; } }
            public string AvailableVersion { get { return m_availableVersion; } }
            public UpdateStatus CurrentStatus { get { return m_currentStatus; } }

            public CachedStatus(string name, string installedVersion, string availableVersion, UpdateStatus currentStatus)
            {
                m_name = name;
                m_installedVersion = installedVersion;
                m_availableVersion = availableVersion;
                m_currentStatus = currentStatus;
            }
        }

        // ////////+=+=+=+=+//////////+=+=+=+=+//////////+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=+=

        static void Main(string[] args)
        {
            // Any exception escaping Run is printed with its stack trace, and the process exits
            // with code 1.
            try
            {
                new UpdateRunner().Run(args);
            }
            catch (Exception exc)
            {
                Console.WriteLine("Internal error: {0}\n{1}", exc.Message, exc.StackTrace);
                Console.WriteLine("Aborting.");
                Environment.Exit(1);
            }
        }
    }
}
