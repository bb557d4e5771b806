using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Resources;
using System.Diagnostics;

namespace Lantedor.Diagnostics.Dump
{
    #region MemoryDumpManager

    /// <summary>
    /// Manages memory dumps
    /// </summary>
    public sealed class MemoryDumpManager
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the default <see cref="MemoryDumpManager"/>
        /// </summary>
        public static MemoryDumpManager DefaultManager { get; set; } =
            new MemoryDumpManager(new Configuration.Settings.Sections.ErrorHandlingSection());

        #endregion

        #region Private Fields

        private readonly Configuration.Settings.Sections.ErrorHandlingSection m_configuration;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="MemoryDumpManager"/> class.
        /// </summary>
        public MemoryDumpManager(Configuration.Settings.Sections.ErrorHandlingSection configuration)
        {
            Guard.ArgumentNotNull(configuration, "configuration");

            m_configuration = configuration;

            DumpWriter.LogHandler = DumpWriterLog;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Creates a dump.
        /// </summary>
        /// <param name="processId">The id of the process</param>
        /// <param name="unhandledException">The unhandled exception being the reason for the dump.</param>
        /// <returns>Location of the dump file</returns>
        public string CreateDump(int processId, Exception unhandledException)
        {
            var process = Process.GetProcessById(processId);
            return CreateDump(process, unhandledException);
        }

        /// <summary>
        /// Creates a dump.
        /// </summary>
        /// <param name="process">The process instance from which to create a dump.</param>
        /// <param name="unhandledException">The unhandled exception being the reason for the dump.</param>
        /// <returns>Location of the dump file</returns>
        public string CreateDump(Process process, Exception unhandledException)
        {
            return InternalCreateDump(process, unhandledException, false, false, string.Empty);
        }

        /// <summary>
        /// Creates a dump of the current process.
        /// </summary>
        /// <param name="unhandledException">The unhandled exception being the reason for the dump.</param>
        /// <returns>Location of the dump file</returns>
        public string CreateDump(Exception unhandledException)
        {
            return CreateDump(Process.GetCurrentProcess(), unhandledException);
        }

        /// <summary>
        /// Creates a dump for the current process.
        /// </summary>
        public string CreateDump(bool dumpCauseIsTimeout)
        {
            var process = Process.GetCurrentProcess();
            return InternalCreateDump(process, null, false, dumpCauseIsTimeout, string.Empty);
        }

        /// <summary>
        /// Creates a dump for the current process.
        /// </summary>
        public string CreateDump()
        {
            return CreateDump(false);
        }

        /// <summary>
        /// Creates the manual dump.
        /// </summary>
        public string CreateManualDump(Process process, string location) => InternalCreateDump(process, null, isManualDump: true, isTimeoutDump: false, manualDumpLocation: location);

        #endregion

        #region Private Methods

        /// <summary>
        /// Creates the internal dump.
        /// </summary>
        /// <param name="process">The process.</param>
        /// <param name="unhandledException">The unhandled exception.</param>
        /// <param name="isManualDump">To indicate if the dump is manual.</param>
        /// <param name="isTimeoutDump">To indicate if the dump was caused by a timeout</param>
        /// <param name="manualDumpLocation">The manual dump location.</param>
        private string InternalCreateDump(Process process, Exception unhandledException, bool isManualDump, bool isTimeoutDump, string manualDumpLocation)
        {
            var result = new StringBuilder();
            var processName = process != null ? process.ProcessName : "???";
            var processId = process != null ? process.Id : 0;

            var dumpLocation = m_configuration.Location;

            // Manual dump have a different dump location if provided
            if (isManualDump && !string.IsNullOrEmpty(manualDumpLocation))
            {
               dumpLocation = manualDumpLocation;
            }

            // If the process is crashed because of an exception, we specify it in the dump file name
            string dumpReason = string.Empty;
            if (isManualDump)
            {
                dumpReason = "Manual";
            }
            else if (isTimeoutDump)
            {
                dumpReason = "Timeout";
            }
            else if (unhandledException != null)
            {
                dumpReason = "Crash";
            }

            string dumpLocType = string.Empty;

            try
            {
                // Does the dump location really exists?
                var dumpLocationInfo = new DirectoryInfo(dumpLocation);
                var driveInfo = new DriveInfo(dumpLocationInfo.Root.Name);

                var previousDumpFileWasTooRecent = true;
                if (m_configuration.MinimumDelayBetweenTwoDumps > 0)
                {
                    try
                    {
                        var lastDumpFile = dumpLocationInfo.GetFiles("*.*", SearchOption.TopDirectoryOnly)
                                                           .Where(
                                                               file =>
                                                               file.Name.StartsWith(process.MainModule.ModuleName, StringComparison.OrdinalIgnoreCase)
                                                               && (file.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || file.Name.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase)))
                                                           .OrderByDescending(file => file.CreationTime)
                                                           .FirstOrDefault();

                        if (lastDumpFile != null)
                        {
                            if ((DateTime.Now - lastDumpFile.CreationTime).TotalMilliseconds < m_configuration.MinimumDelayBetweenTwoDumps)
                            {
                                previousDumpFileWasTooRecent = false;
                            }
                        }
                    }
                    catch
                    {
                        // Ignore errors.
                        // We'll simply always create a dump for those processes.
                    }
                }

                var minimumFreeSpace = Convert.ToUInt64(m_configuration.MinimumFreeSpaceInMb) * 1024 * 1024;
                var availableFreeSpace = Convert.ToUInt64(driveInfo.AvailableFreeSpace);
                var isSpaceAvailable = availableFreeSpace > minimumFreeSpace;

                var maximumDumpsSpace = Convert.ToUInt64(m_configuration.MaximumDumpsSpaceInMb == 0 ? int.MaxValue : m_configuration.MaximumDumpsSpaceInMb) * 1024 * 1024;
                var totalDumpSpaceFree =
                    (UInt64)(Directory.Exists(dumpLocation) ?
                                Convert.ToUInt64(GetDirectorySize(dumpLocation))
                                : 0);
                var isMaximumDumpSpaceNotReached = maximumDumpsSpace > totalDumpSpaceFree;

                if ((previousDumpFileWasTooRecent && m_configuration.EnableDump &&
                    isSpaceAvailable && isMaximumDumpSpaceNotReached) || isManualDump)
                {
                    dumpLocType = DumpWriter.CreateFullMiniDump(process, dumpReason, dumpLocation, m_configuration.CompressDump, m_configuration.CopyFrameworkDlls);
                    result.AppendFormat("Memory dump created for process '{0}' [PID={1}].\r\n\r\n", processName, processId);

                    if (!string.IsNullOrEmpty(dumpReason))
                    {
                        result.AppendFormat("    Reason: '{0}'\r\n", dumpReason);
                    }

                    result.AppendFormat("  Location: '{0}'\r\n", dumpLocType);
                }
                else
                {
                    result.AppendFormat("No memory dumps were created for process '{0}' [PID={1}]. \r\n\r\n", processName, processId);

                    if (!string.IsNullOrEmpty(dumpReason))
                    {
                        result.AppendFormat("    Reason: '{0}'\r\n", dumpReason);
                    }

                    if (!previousDumpFileWasTooRecent)
                    {
                        result.AppendFormat("    Details: Minimum delay between two dumps is not respected. (MinimumDelayBetweenTwoDumps={0}).\r\n", m_configuration.MinimumDelayBetweenTwoDumps);
                    }
                    else if (!m_configuration.EnableDump)
                    {
                        result.Append("    Details: Memory dumps are not enabled in error handling configuration (EnableDump=false).\r\n");
                    }
                    else if (!isSpaceAvailable)
                    {
                        result.AppendFormat("    Details: Not enough free space remaining on the {0} drive. (MinimumFreeSpaceInMb={1}).\r\n", driveInfo.Name, m_configuration.MinimumFreeSpaceInMb);
                    }
                    else if (!isMaximumDumpSpaceNotReached)
                    {
                        result.AppendFormat("    Details: There are too many dumps in the dump location \n{0}. (MaximumDumpsSpace={1}).\r\n", dumpLocation, maximumDumpsSpace);
                    }
                }

                if (unhandledException != null)
                {
                    result.AppendFormat("  Exception: {0}\r\n", unhandledException);
                }
            }
            catch (Exception e)
            {
                result.AppendFormat("An error occured while attempting to create a memory dump for the process '{0}' [PID={1}].\r\n\r\n", processName, processId);
                result.AppendFormat("Details:\r\n{0}\r\n", e);
            }
            finally
            {
                EventLogService.WriteEntry(result.ToString(), EventLogEntryType.Error);
            }
            return dumpLocType;
        }

        /// <summary>
        /// Handles the log messages of the dump writer.
        /// </summary>
        /// <param name="message">The message.</param>
        private static void DumpWriterLog(string message)
        {
           // This method should remain empty
        }

        /// <summary>
        /// Gets the size of the directory.
        /// </summary>
        /// <param name="path">The path.</param>
        private long GetDirectorySize(string path)
        {
            long size = 0;
            try
            {
                var files = Directory.GetFiles(path, "*.*");
                var directories = Directory.GetDirectories(path);

                // Add file sizes.
                foreach (var fileName in files)
                {
                    var file = new FileInfo(fileName);
                    size += file.Length;
                }

                // Add subdirectory sizes.
                foreach (var directoryPath in directories)
                {
                    size += GetDirectorySize(directoryPath);
                }
            }
            catch
            {
                // We ignore any errors, simply returning the size with the subset of data we gathered thus far.
            }

            return size;
        }

        #endregion
    }

    #endregion
}
