/*
 * Builds a diagnostic ZIP archive for the device from several sections: system and license status,
 * exported Windows Application and System event logs, the application's own log entries, updater
 * and upgrade logs, versions of the installed .exe and .dll files, and configuration, calibration
 * and GRIP files. GenerateDiagnosticZipFile drives everything by calling one Append step per
 * section. Each step catches its own errors and returns false, so a failing section only adds a
 * line to a "_Parts Missing.txt" entry while the other sections still go in. File contents are
 * first gathered into dictionaries keyed by their path inside the archive, then written as entries
 * under one timestamped base folder. The device-specific paths in the static fields come from
 * HardwareAbstractionFactory.Current and are read once, when the class is first used.
 */
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Diagnostics;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;
using Sharp.Hal.Emulator;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using QualaZo.Common.Utilities.Files;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using SearchCriteria = Lantedor.LicensePlateManagement.Logger.SearchCriteria;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Utils
{
    using Logger = Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Diagnostics.Logger;

    /// <summary>
    /// Holds no per-call state; the only shared data are the static path fields below and the fixed
    /// temporary event file names, which every export reuses.
    /// </summary>
    internal static class DiagnosticZip
    {
        #region Constants

        /// <summary>
        /// Named for the event viewer
        /// </summary>
        public static string ApplicationEventFile = "Application.evt";

        /// <summary>
        /// Folder where Windows event logs are backed up before being zipped;
        /// SaveEventViewerLogType creates it on demand, and the Append event steps delete each file
        /// inside once its bytes are in the archive.
        /// </summary>
        private static readonly string EventViewerTempDir = HardwareAbstractionFactory.Current.Directories.EventViewerTempDir;
        /// <summary>
        /// Root of the GRIP cache. NeedUserConfirmation sizes its LprInformation and
        /// CalibrationWithEstimatedPose subfolders, and GetGRIPFiles adds those two only when big
        /// files are requested; the VehicleDetection subfolder is always added.
        /// </summary>
        private static readonly string GripCacheDir = HardwareAbstractionFactory.Current.Directories.GripCacheDir;

        /// <summary>
        /// Read by GetHardwareConfigurationFile, but the archive entry takes its name from
        /// HardwareConfiguration.DefaultFilePath rather than from this path.
        /// </summary>
        private static readonly string HardwareConfigurationPath = HardwareAbstractionFactory.Current.Files.HardwareConfigurationPath;

        private static readonly string LoggerConfigurationPath = HardwareAbstractionFactory.Current.Files.LoggerConfigurationPath;
        /// <summary>
        /// Shared source for several sections: the updater, web updater, deployer, FwUpdate and
        /// Cuistot logs, the Auto Exposure logs and the Camera*.xml files all come from here, each
        /// filed under its own archive folder.
        /// </summary>
        private static readonly string LogsDirectory = HardwareAbstractionFactory.Current.Directories.LogsDirectory;

        /// <summary>
        /// The three license paths are tried by RetrieveLicense in the order V2, new, old, and only
        /// the first one that exists is used.
        /// </summary>
        private static readonly string LicenseV2Path = HardwareAbstractionFactory.Current.Files.LicenseV2Path;

        private static readonly string NewLicensePath = HardwareAbstractionFactory.Current.Files.NewLicensePath;

        private static readonly string OldLicensePath = HardwareAbstractionFactory.Current.Files.OldLicensePath;

        private static readonly string PlateReaderCustomConfigPath = HardwareAbstractionFactory.Current.Files.PlateReaderCustomConfigPath;

        private static readonly string RegionOfInterestPath = HardwareAbstractionFactory.Current.Files.RegionOfInterestPath;

        /// <summary>
        /// Named for the event viewer
        /// </summary>
        public static string SystemEventFile = "System.evt";

        private static readonly string UserConfigurationPath = HardwareAbstractionFactory.Current.Files.UserConfigurationPath;
        /// <summary>
        /// Any .exe or .dll whose directory path contains this text anywhere is left out of the
        /// version list.
        /// </summary>
        private const string TranscriptsFolder = "Transcripts";
        /// <summary>
        /// Extension of the license request file named after the machine; for example, a machine
        /// called PLATE01 gives PLATE01.lic, which is looked up in the license's folder.
        /// </summary>
        private const string DefaultLicenseRequestExtension = ".lic";

        #endregion Constants

        #region Methods

        /// <summary>
        /// Exports the event viewer log to a backup file.
        /// </summary>
        /// <param name="hd">The hd.</param>
        /// <param name="backupFileName">Name of the backup file.</param>
        [DllImport("Advapi32.dll")]
        public static extern bool BackupEventLog(IntPtr hd, string backupFileName);

        /// <summary>
        /// Opens the event viewer log.
        /// </summary>
        /// <param name="serverName">Name of the server.</param>
        /// <param name="logFileType">Type of the log file.</param>
        [DllImport("Advapi32.dll")]
        public static extern IntPtr OpenEventLog(string serverName, string logFileType);

        /// <summary>
        /// Releases a handle returned by OpenEventLog; SaveEventViewerLogType calls it in a finally
        /// block, so the handle is closed even if the backup throws.
        /// </summary>
        [DllImport("Advapi32.dll")]
        private static extern bool CloseEventLog(IntPtr hEventLog);

        /// <summary>
        /// Wraps the logger's export so that a failure becomes a null path instead of an exception;
        /// AppendLogEntries treats that null as a missing part.
        /// </summary>
        public static string ExportLogsToFile(SearchCriteria searchCriteria)
        {
            try
            {
                return Log.ExportToFile(searchCriteria);
            }
            catch (Exception exception)
            {
                Logger.Current.TraceEvent(TraceEventType.Error, 0, "Could not export logs to file.", exception);
            }

            return null;
        }

        /// <summary>
        /// Writes the whole diagnostic archive into saveStream and returns true only if every
        /// section was added without error. The sections are independent: a failing one is named in
        /// "_Parts Missing.txt" and the result becomes false, but later sections still run.
        /// includeBigFiles only reaches the configuration step, where it controls the two large
        /// GRIP cache folders. Exceptions outside the sections, such as the archive failing to
        /// write, are logged and also give false.
        /// </summary>
        public static bool GenerateDiagnosticZipFile(Stream saveStream, bool includeBigFiles)
        {
            // Every entry shares this folder prefix, for example Diagnostic [yyyy-MM-dd
            // HH-mm-ss]\SystemInfos.xml, so the archive unpacks into one timestamped folder; the
            // time uses hyphens because a colon cannot appear in a Windows path.
            var baseFolder = string.Format(@"Diagnostic [{0}]\", DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"));
            var partsMissing = new StringBuilder();

            try
            {
                Logger.Current.TraceEvent(TraceEventType.Information, 0, "START generating diagnostic informations for export.");

                // leaveOpen is true, so disposing the archive finishes writing its central
                // directory into saveStream but leaves the caller's stream open for the caller to
                // read or close.
                using (var zipArchive = new ZipArchive(saveStream, ZipArchiveMode.Create, true))
                {
                    // Entries appear in the archive in the order of these calls. The license check
                    // and the one-second CPU sample also happen before any file is read.
                    if (!AppendSystemInfos(zipArchive, baseFolder))
                    {
                        partsMissing.AppendLine("System Infos");
                    }

                    if (!AppendApplicationEventEntries(zipArchive, baseFolder))
                    {
                        partsMissing.AppendLine("Application Event Log");
                    }

                    if (!AppendSystemEventEntries(zipArchive, baseFolder))
                    {
                        partsMissing.AppendLine("System Event Log");
                    }

                    if (!AppendLogEntries(zipArchive, baseFolder))
                    {
                        partsMissing.AppendLine("Logs.xml");
                    }

                    if (!AppendLogFiles(zipArchive, baseFolder))
                    {
                        partsMissing.AppendLine("Log Files");
                    }

                    if (!AppendFileVersion(zipArchive, baseFolder))
                    {
                        partsMissing.AppendLine("File Versions");
                    }

                    if (!AppendConfigurationFiles(zipArchive, baseFolder, includeBigFiles))
                    {
                        partsMissing.AppendLine("Configuration Files");
                    }

                    if (partsMissing.Length > 0)
                    {
                        // Written as ASCII, with one section name per line in the order appended
                        // above. Returning false from inside the using still disposes the archive,
                        // so the partial archive is complete and readable.
                        AddEntryToZip(zipArchive, baseFolder + "_Parts Missing.txt", Encoding.ASCII.GetBytes(partsMissing.ToString()));

                        // returns false on missing parts
                        return false;
                    }
                }

                return true;
            }
            catch (Exception exception)
            {
                Logger.Current.TraceEvent(TraceEventType.Error, 0, "Unable to generate diagnostic zip file: {0}", exception);
                return false;
            }
            finally
            {
                // Logged on every exit path, including the early false return and any exception.
                Logger.Current.TraceEvent(TraceEventType.Information, 0, "DONE generating diagnostic informations for export.");
            }
        }

        /// <summary>
        /// Estimates whether including big files would make a large archive. It sums the
        /// uncompressed bytes of the two GRIP folders that GetGRIPFiles adds only with
        /// includeBigFiles and returns true above 10 * 1024 * 1024 = 10485760 bytes. Other sections
        /// are not counted, and a missing folder counts as zero.
        /// </summary>
        public static bool NeedUserConfirmation()
        {
            Logger.Current.TraceEvent(TraceEventType.Verbose, 0, "Estimating the need for a user confirmation saving ZIP file (if expected file size > 10 MB)...");

            long totalSize = 0;

            var gripDirectory = Path.Combine(GripCacheDir, "LprInformation");
            totalSize += CalculateSize(gripDirectory, SearchOption.AllDirectories);

            var speedDirectory = Path.Combine(GripCacheDir, "CalibrationWithEstimatedPose");
            totalSize += CalculateSize(speedDirectory, SearchOption.AllDirectories);

            // The comparison is strictly greater, so exactly 10485760 bytes still returns false.
            if (totalSize > 10 * 1024 * 1024)
            {
                Logger.Current.TraceEvent(TraceEventType.Verbose, 0, "Will require user confirmation (expected size = {0})", totalSize);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reports Missing when none of the three license files exists, Valid as soon as one of
        /// them is found and read, and Unknown if reading throws. In this method a license counts
        /// as valid when its file exists and can be read.
        /// </summary>
        public static LicenseStatus VerifyLicenseStatus()
        {
            var status = LicenseStatus.Unknown;

            try
            {
                if (!RetrieveLicense(out string licensePath, out var licenseContent))
                {
                    return LicenseStatus.Missing;
                }

                // Fine otherwise
                status = LicenseStatus.Valid;
            }
            catch (Exception exception)
            {
                Logger.Current.TraceEvent(TraceEventType.Error, 0, "Could not verify the license.", exception);
            }

            return status;
        }

        /// <summary>
        /// Backs up one Windows event log ("Application" or "System") into EventViewerTempDir under
        /// filename and returns the path, or null if any step throws. Any existing file of that
        /// name is deleted first, because the Win32 backup call does not overwrite an existing
        /// file.
        /// </summary>
        internal static string SaveEventViewerLogType(string logType, string filename)
        {
            try
            {
                // CreateDirectory does nothing when the folder already exists, so it can run on
                // every call.
                Directory.CreateDirectory(EventViewerTempDir);
                var path = Path.Combine(EventViewerTempDir, filename);

                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                // A null server name opens the log on the local machine.
                var hWnd = OpenEventLog(null, logType);
                try
                {
                    // write events to file
                    BackupEventLog(hWnd, path);
                }
                finally
                {
                    // OpenEventLog returns a zero handle on failure, and in that case there is
                    // nothing to close.
                    if (hWnd != IntPtr.Zero)
                    {
                        CloseEventLog(hWnd);
                    }
                }
                return path;
            }
            catch (Exception exception)
            {
                Logger.Current.TraceEvent(TraceEventType.Error, 0,
                    $"Could not export '{logType}' events to file.", exception);
            }

            return null;
        }

        /// <summary>
        /// Write a zip entry with the given file name and content.
        /// </summary>
        /// <param name="zipArchive">Archive that will receive the entry.</param>
        /// <param name="fileName">Full name of the entry.</param>
        /// <param name="bytes">Content of the generated zip file.</param>
        private static void AddEntryToZip(ZipArchive zipArchive, string fileName, byte[] bytes)
        {
            // CreateEntry does not reject duplicate names; callers get unique names from
            // dictionary keys. In Create mode only one entry stream may be open at a time, and the
            // using block closes it before the next entry is created. bytes must not be null, so
            // the configuration and log steps skip null values before calling.
            var zipEntry = zipArchive.CreateEntry(fileName);

            Logger.Current.TraceEvent(TraceEventType.Verbose, 0, $"ZIP file: Adding '{fileName}' ({bytes.Length} bytes).");

            using (var zipEntryStream = zipEntry.Open())
            {
                zipEntryStream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Copies the pairs into results with Add, so a key already present throws
        /// ArgumentException; pairs copied before the duplicate stay in results.
        /// </summary>
        private static void Append(IDictionary<string, byte[]> results, IEnumerable<KeyValuePair<string, byte[]>> data)
        {
            foreach (var pair in data)
            {
                results.Add(pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// Appends the file from the application event view.
        /// </summary>
        /// <param name="zipArchive">The zip archive.</param>
        /// <param name="baseFolder">The base folder to which we'll append our files.</param>
        private static bool AppendApplicationEventEntries(ZipArchive zipArchive, string baseFolder)
        {
            try
            {
                Logger.Current.TraceEvent(TraceEventType.Verbose, 0, "Diagnostic: Appending Application Event entries");
                // Exports the Application log to a temporary file; a null path means the export
                // failed, and the section is reported missing.
                var filepath = SaveApplicationEventsToFile();
                if (filepath == null)
                {
                    return false;
                }

                byte[] bytes;
                using (var fileStream = FileStreamWithFlush.CreateForRead(filepath))
                {
                    var binReader = new BinaryReader(fileStream);
                    // The length comes from the file system; ReadBytes stops early at the end of
                    // the stream, so the array holds at most that many bytes.
                    var fileLength = new FileInfo(filepath).Length;
                    bytes = binReader.ReadBytes((int)fileLength);
                    binReader.Close();
                }

                // The entry name uses the same public field as the temporary file name, so
                // changing ApplicationEventFile changes both.
                AddEntryToZip(zipArchive, baseFolder + DiagnosticZip.ApplicationEventFile, bytes);

                // Deleted only after the bytes are in the archive. If reading throws, the catch
                // below runs first and the file stays, but the next export removes it, because
                // SaveEventViewerLogType deletes any existing file of that name.
                if (File.Exists(filepath))
                {
                    File.Delete(filepath);
                }
            }
            catch (Exception exception)
            {
                Logger.Current.TraceEvent(TraceEventType.Error, 0, "AppendApplicationEventEntries error: {0}", exception);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds every file returned by DiagnosticFiles, skipping entries whose value is null, which
        /// are single configuration files that were absent or unreadable. DiagnosticFiles rethrows
        /// its errors, so a duplicate key or an unreadable top-level .config or .xml file drops the
        /// whole section and reports it missing.
        /// </summary>
        private static bool AppendConfigurationFiles(ZipArchive zipArchive, string baseFolder, bool includeBigFiles)
        {
            try
            {
                Logger.Current.TraceEvent(TraceEventType.Verbose, 0, "Diagnostic: Appending configuration files");

                var files = DiagnosticFiles(includeBigFiles);

                if (files != null)
                {
                    foreach (var kvp in files)
                    {
                        if (kvp.Value != null)
                        {
                            AddEntryToZip(zipArchive, baseFolder + kvp.Key, kvp.Value);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Current.TraceEvent(TraceEventType.Error, 0, "AppendConfigurationFiles error: {0}", exception);
                return false;
            }

            return true;
        }

        private static bool AppendLogFiles(ZipArchive zipArchive, string baseFolder)
        {
            try
            {
                Logger.Current.TraceEvent(TraceEventType.Verbose, 0, "Diagnostic: Appending log files");

                // LogFiles catches its own errors and returns whatever it collected, so this
                // section is reported missing only if writing an entry fails.
                var files = LogFiles();

                if (files != null)
                {
                    foreach (var kvp in files)
                    {
                        if (kvp.Value != null)
                        {
                            AddEntryToZip(zipArchive, baseFolder + kvp.Key, kvp.Value);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Current.TraceEvent(TraceEventType.Error, 0, "AppendLogFiles error: {0}", exception);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Serializes the name and version of every .exe and .dll under the application base
        /// directory into AssembliesVersions.xml.
        /// </summary>
        private static bool AppendFileVersion(ZipArchive zipArchive, string baseFolder)
        {
            try
            {
                Logger.Current.TraceEvent(TraceEventType.Verbose, 0, "Diagnostic: Appending File Version");
                // InstalledFiles is lazy, so the directory scan and the version reads actually run
                // inside Serialize below, still within this try.
                var fileVersions = InstalledFiles(AppDomain.CurrentDomain.BaseDirectory);

                using (var zipEntryStream = new MemoryStream())
                {
                    using (var zipEntrySerializeStream = new StreamWriter(zipEntryStream))
                    {
                        var xmlSerializer = new AssembliesVersionXmlSerializer();
                        zipEntrySerializeStream.Write(xmlSerializer.Serialize(fileVersions));
                    }

                    // ToArray is called after the writer is disposed; disposing flushes the text
                    // into the MemoryStream, and MemoryStream.ToArray still works once the stream
                    // is closed.
                    AddEntryToZip(zipArchive, baseFolder + "AssembliesVersions.xml", zipEntryStream.ToArray());
                }

                return true;
            }
            catch (Exception exception)
            {
                Logger.Current.TraceEvent(TraceEventType.Error, 0, "AppendFileVersion error: {0}", exception);
                return false;
            }
        }

        /// <summary>
        /// Appends the log entries from the logger exports.
        /// </summary>
        /// <param name="zipArchive">The zip archive.</param>
        /// <param name="baseFolder">The base folder to which we'll append our files.</param>
        private static bool AppendLogEntries(ZipArchive zipArchive, string baseFolder)
        {
            try
            {
                Logger.Current.TraceEvent(TraceEventType.Verbose, 0, "Diagnostic: Appending Log Entries");

                // Exports entries of every severity from the application's own log to a file, then
                // copies that file into the archive as Logs.xml; the exported file is left where
                // the logger wrote it.
                var searchCriteria = new SearchCriteria
                {
                    Severity = SeverityLevels.All
                };
                var fileName = ExportLogsToFile(searchCriteria);
                if (fileName == null)
                {
                    return false;
                }

                byte[] bytes;
                using (var fileStream = FileStreamWithFlush.CreateForRead(fileName))
                {
                    var binReader = new BinaryReader(fileStream);
                    var fileLength = new FileInfo(fileName).Length;
                    bytes = binReader.ReadBytes((int)fileLength);
                    binReader.Close();
                }

                AddEntryToZip(zipArchive, baseFolder + "Logs.xml", bytes);
            }
            catch (Exception exception)
            {
                Logger.Current.TraceEvent(TraceEventType.Error, 0, "AppendLogEntries error: {0}", exception);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Appends the file from the system event view.
        /// </summary>
        /// <param name="zipArchive">The zip archive.</param>
        /// <param name="baseFolder">The base folder to which we'll append our files.</param>
        private static bool AppendSystemEventEntries(ZipArchive zipArchive, string baseFolder)
        {
            try
            {
                Logger.Current.TraceEvent(TraceEventType.Verbose, 0, "Diagnostic: Appending System Event entries");
                // Mirrors the Application log step for the System log, stored as System.evt; both
                // use EventViewerTempDir but with different temporary names, so their files do not
                // collide.
                var filepath = SaveSystemEventsToFile();
                if (filepath == null)
                {
                    return false;
                }

                byte[] bytes;
                using (var fileStream = FileStreamWithFlush.CreateForRead(filepath))
                {
                    var binReader = new BinaryReader(fileStream);
                    var fileLength = new FileInfo(filepath).Length;
                    bytes = binReader.ReadBytes((int)fileLength);
                    binReader.Close();
                }

                AddEntryToZip(zipArchive, baseFolder + DiagnosticZip.SystemEventFile, bytes);

                if (File.Exists(filepath))
                {
                    File.Delete(filepath);
                }
            }
            catch (Exception exception)
            {
                Logger.Current.TraceEvent(TraceEventType.Error, 0, "AppendSystemEventEntries error: {0}", exception);
                return false;
            }

            return true;
        }

        private static bool AppendSystemInfos(ZipArchive zipArchive, string baseFolder)
        {
            try
            {
                Logger.Current.TraceEvent(TraceEventType.Verbose, 0, "Diagnostic: Appending System Infos");

                // Builds SystemInfos.xml from the license status, one CPU sample, available and
                // total RAM, and the space on drives D: and E:. The lines are written by hand as
                // XML-style tags around "Name : value" text rather than through a serializer. The
                // step takes at least one second because of the CPU sampling.
                var licStatus = VerifyLicenseStatus();
                SystemPerformance systemPerformance;
                // Both counters read Windows performance data and are disposed as soon as their
                // samples are taken, before any drive or zip work.
                using (var pcCpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total"))
                using (var pcRamCounter = new PerformanceCounter("Memory", "Available MBytes"))
                {
                    // A rate counter needs two samples; the first one is always zero
                    pcCpuCounter.NextValue();
                    // The second NextValue measures CPU time over this one-second interval.
                    System.Threading.Thread.Sleep(1000);
                    // Available MBytes is truncated to a whole number and then converted to bytes;
                    // for example, 2048.7 becomes 2048, and 2048 * 1048576 = 2147483648.
                    // TotalSpace comes from WMI, already in bytes.
                    systemPerformance = new SystemPerformance
                    {
                        TotalCpuUsage =
                            new CpuStruct
                            {
                                Name = "Total",
                                CpuUsage = pcCpuCounter.NextValue()
                            },
                        RamUsage =
                            new MemoryStruct
                            {
                                Name = "RAM",
                                TotalSpace = GetTotalRam(),
                                FreeSpace = (long)pcRamCounter.NextValue() * 1048576
                            }
                    };
                }
                // GetDriveInfo returns null when the drive letter does not exist, and the writer
                // below then emits an empty DriveDSpace or DriveESpace element.
                systemPerformance.DriveDSpace = GetDriveInfo(@"D:\", out var driveInfo);
                systemPerformance.DriveESpace = GetDriveInfo(@"E:\", out driveInfo);

                using (var zipEntryStream = new MemoryStream())
                {
                    using (var zipEntrySerializeStream = new StreamWriter(zipEntryStream))
                    {
                        zipEntrySerializeStream.WriteLine("<SystemInfos>");
                        zipEntrySerializeStream.WriteLine("<LicenseStatus>");
                        zipEntrySerializeStream.WriteLine(licStatus.ToString());
                        zipEntrySerializeStream.WriteLine("</LicenseStatus>");
                        zipEntrySerializeStream.WriteLine("<SystemPerformances>");
                        zipEntrySerializeStream.WriteLine("<CpusUsage>");
                        // Lists each per-CPU entry held by the SystemPerformance object; this
                        // method sets only TotalCpuUsage.
                        foreach (var cpu in systemPerformance.CpusUsage)
                        {
                            zipEntrySerializeStream.WriteLine("<CPU>");
                            zipEntrySerializeStream.WriteLine("Name : " + cpu.Value.Name);
                            zipEntrySerializeStream.WriteLine("CpuUsage : " + cpu.Value.CpuUsage);
                            zipEntrySerializeStream.WriteLine("</CPU>");
                        }

                        zipEntrySerializeStream.WriteLine("<Total>");
                        zipEntrySerializeStream.WriteLine("Name : " + systemPerformance.TotalCpuUsage.Name);
                        zipEntrySerializeStream.WriteLine("CpuUsage : " + systemPerformance.TotalCpuUsage.CpuUsage);
                        zipEntrySerializeStream.WriteLine("</Total>");
                        zipEntrySerializeStream.WriteLine("</CpusUsage>");
                        zipEntrySerializeStream.WriteLine("<Memory>");
                        zipEntrySerializeStream.WriteLine("<RamsUsage>");
                        zipEntrySerializeStream.WriteLine("Name : " + systemPerformance.RamUsage.Name);
                        zipEntrySerializeStream.WriteLine("FreeSpace : " + systemPerformance.RamUsage.FreeSpace);
                        zipEntrySerializeStream.WriteLine("TotalSpace : " + systemPerformance.RamUsage.TotalSpace);
                        zipEntrySerializeStream.WriteLine("</RamsUsage>");
                        zipEntrySerializeStream.WriteLine("<DriveDSpace>");
                        // A missing drive still gets its opening and closing tags, so the element
                        // is present but empty.
                        if (systemPerformance.DriveDSpace != null)
                        {
                            zipEntrySerializeStream.WriteLine("Name : " + systemPerformance.DriveDSpace.Name);
                            zipEntrySerializeStream.WriteLine("FreeSpace : " +
                                                              systemPerformance.DriveDSpace.FreeSpace);
                            zipEntrySerializeStream.WriteLine("TotalSpace : " +
                                                              systemPerformance.DriveDSpace.TotalSpace);
                        }

                        zipEntrySerializeStream.WriteLine("</DriveDSpace>");
                        zipEntrySerializeStream.WriteLine("<DriveESpace>");
                        if (systemPerformance.DriveESpace != null)
                        {
                            zipEntrySerializeStream.WriteLine("Name : " + systemPerformance.DriveESpace.Name);
                            zipEntrySerializeStream.WriteLine("FreeSpace : " +
                                                              systemPerformance.DriveESpace.FreeSpace);
                            zipEntrySerializeStream.WriteLine("TotalSpace : " +
                                                              systemPerformance.DriveESpace.TotalSpace);
                        }

                        zipEntrySerializeStream.WriteLine("</DriveESpace>");
                        zipEntrySerializeStream.WriteLine("</Memory>");
                        zipEntrySerializeStream.WriteLine("</SystemPerformances>");
                        zipEntrySerializeStream.WriteLine("</SystemInfos>");
                    }

                    AddEntryToZip(zipArchive, baseFolder + "SystemInfos.xml", zipEntryStream.ToArray());
                }

                return true;
            }
            catch (Exception exception)
            {
                Logger.Current.TraceEvent(TraceEventType.Error, 0, "AppendSystemInfos error: {0}", exception);
                return false;
            }
        }

        /// <summary>
        /// Queries WMI for the machine's total physical memory in bytes and returns the value from
        /// the first result, or 0 if the query returns nothing. Each ManagementObject is disposed,
        /// and returning inside the loop still disposes the searcher and the result collection.
        /// </summary>
        private static long GetTotalRam()
        {
            var query = "SELECT TotalPhysicalMemory FROM Win32_ComputerSystem";
            using (var searcher = new ManagementObjectSearcher(query))
            using (var results = searcher.Get())
            {
                foreach (var o in results)
                {
                    using (var mo = (ManagementObject)o)
                    {
                        return Convert.ToInt64(mo.Properties["TotalPhysicalMemory"].Value);
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Adds up the file lengths in path, recursing into subfolders only for AllDirectories; a
        /// missing folder counts as 0 bytes. The total measures the uncompressed input to the
        /// archive.
        /// </summary>
        private static long CalculateSize(string path, SearchOption searchOption)
        {
            if (!Directory.Exists(path))
            {
                return 0;
            }

            long size = 0;
            string[] files = Directory.GetFiles(path);
            foreach (var file in files)
            {
                var fi = new FileInfo(file);
                size += fi.Length;
            }

            if (searchOption == SearchOption.AllDirectories)
            {
                var directions = Directory.GetDirectories(path);
                foreach (var direction in directions)
                {
                    size += CalculateSize(direction, searchOption);
                }
            }

            return size;
        }

        /// <summary>
        /// Collects the configuration section as a map from archive path to content: the top-level
        /// .config and .xml files, the calibration files, five single configuration files, the
        /// license with its request file, and then the GRIP files. Keys must be unique because
        /// every addition uses Add, and values may be null for single files that are absent. Any
        /// exception is logged and rethrown, so AppendConfigurationFiles reports the section
        /// missing.
        /// </summary>
        private static Dictionary<string, byte[]> DiagnosticFiles(bool includeBigFiles)
        {
            var resultFiles = new Dictionary<string, byte[]>();

            try
            {
                // Configurations
                resultFiles = GetConfigurationFiles();
                // Calibration keys start with Calibration\ and configuration keys with
                // Configuration\, so the two sets cannot collide.
                foreach (var kvp in GetCalibrationFiles())
                {
                    resultFiles.Add(kvp.Key, kvp.Value);
                }

                // These five entries sit at the top level of the archive under plain file names; a
                // value is null when its file is absent, and that entry is skipped when writing.
                resultFiles.Add(Path.GetFileName(HardwareConfiguration.DefaultFilePath), GetHardwareConfigurationFile());
                resultFiles.Add(Path.GetFileName(UserConfiguration.DefaultFilePath), GetUserConfigurationFile());
                resultFiles.Add(Path.GetFileName(LoggerConfigurationPath), GetLoggerConfigurationFile());
                resultFiles.Add(Path.GetFileName(RegionOfInterestPath), GetRegionOfInterestFile());
                resultFiles.Add(Path.GetFileName(PlateReaderCustomConfigPath), GetPlateReaderCustomConfigFile());

                // Only when a license exists, it is added under its own file name, together with
                // the machine's license request file from the same folder.
                if (RetrieveLicense(out string licensePath, out var licenseContent))
                {
                    Logger.Current.TraceEvent(TraceEventType.Verbose, 0, $"Diagnostic: Extracting license from '{licensePath}'");
                    resultFiles.Add(Path.GetFileName(licensePath), licenseContent);

                    // For example, a machine named PLATE01 gives the key PLATE01.lic; if the
                    // license file itself has that name, Add throws on the duplicate key and the
                    // whole section is reported missing.
                    var licenseRequestFilename = Environment.MachineName + DefaultLicenseRequestExtension;

                    // include the proposed license generation request, useful in case of naming conventions problems
                    resultFiles.Add(licenseRequestFilename, GetLicenseRequestFile(licensePath, licenseRequestFilename));
                }

                // GRIP configuration files
                foreach (var kvp in GetGRIPFiles(includeBigFiles))
                {
                    resultFiles.Add(kvp.Key, kvp.Value);
                }
            }
            catch (Exception exception)
            {
                Logger.Current.TraceEvent(TraceEventType.Error, 0, "Could not retrieve diagnostic files.", exception);
                throw;
            }

            return resultFiles;
        }

        /// <summary>
        ///     Returns files used for UpdateService and WebUpdater.
        ///     (their path depends on the path of this assembly)
        /// </summary>
        /// <returns>Configuration, log and assemblies files.</returns>
        private static Dictionary<string, byte[]> LogFiles()
        {
            var resultFiles = new Dictionary<string, byte[]>();

            try
            {
                // UpdateService & WebUpdater files
                foreach (var kvp in GetUpdaterServiceFiles())
                {
                    resultFiles.Add(kvp.Key, kvp.Value);
                }

                // SharpUpgrade
                foreach (var kvp in GetSharpUpgradeLogs())
                {
                    resultFiles.Add(kvp.Key, kvp.Value);
                }

                return resultFiles;
            }
            catch (Exception exception)
            {
                // Entries added before the failure are kept and returned below, so the result is
                // never null.
                Logger.Current.TraceEvent(TraceEventType.Error, 0, "Could not retrieve log files.", exception);
            }

            return resultFiles;
        }

        /// <summary>
        /// Extract files from specific directory
        /// </summary>
        private static IEnumerable<KeyValuePair<string, byte[]>> ExtractFiles(string folder, string path, string searchPattern)
        {
            return ExtractFiles(folder, path, searchPattern, SearchOption.TopDirectoryOnly);
        }

        /// <summary>
        /// Extract files from specific directory.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, byte[]>> ExtractFiles(string folder, string path, string searchPattern, SearchOption searchOption)
        {
            // Reads each file in path that matches searchPattern and keys it by folder plus its
            // name relative to path. With AllDirectories it recurses into every subfolder, whether
            // or not it holds matching files, and extends folder with the subfolder's name. A file
            // that fails to read is logged and skipped; a missing directory gives an empty result.
            var resultFiles = new Dictionary<string, byte[]>();

            // Append a directory separator if needed
            if (path.Length > 0 && !path.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                path += Path.DirectorySeparatorChar;
            }

            if (!Directory.Exists(path))
            {
                Logger.Current.TraceEvent(TraceEventType.Information, 0, $"Inexistent directory '{path}'. No file will be extracted.");
                return resultFiles;
            }

            // Subfolders are handled separately below, so this scan covers only the top directory
            // whatever searchOption says.
            foreach (var file in Directory.GetFiles(path, searchPattern, SearchOption.TopDirectoryOnly))
            {
                try
                {
                    var filename = Path.Combine(folder, file.Remove(0, path.Length));
                    resultFiles.Add(filename, ReadFileContent(file));
                }
                catch (Exception exception)
                {
                    Logger.Current.TraceEvent(TraceEventType.Error, 0, $"Unable to read file '{file}'", exception);
                }
            }

            if (searchOption == SearchOption.AllDirectories)
            {
                var dirs = Directory.GetDirectories(path);
                foreach (var dir in dirs)
                {
                    // The subfolder name is appended to the archive folder; for example, folder
                    // GRIP\LprInformation and subfolder run1 give GRIP\LprInformation\run1\. dir
                    // itself has no trailing separator, and the recursive call adds one.
                    string subFolder = Path.Combine(folder, dir.Remove(0, path.Length)) + "\\";
                    foreach (var kvp in ExtractFiles(subFolder, dir, searchPattern, searchOption))
                    {
                        resultFiles.Add(kvp.Key, kvp.Value);
                    }
                }
            }

            return resultFiles;
        }

        private static string GetCalibrationDirectory()
        {
            // Looks for a folder named Calibration in the application base directory and then in
            // each parent, returning the nearest one, or null once the root has been passed.
            // Because BaseDirectory ends with a separator, the first GetDirectoryName call only
            // strips that separator, so the base folder is tested twice before the search moves
            // up.
            var currentDirectory = AppDomain.CurrentDomain.BaseDirectory;

            while (currentDirectory != null && Directory.Exists(currentDirectory))
            {
                var calibrationDirectory = Path.Combine(currentDirectory, "Calibration");
                if (Directory.Exists(calibrationDirectory))
                {
                    return calibrationDirectory;
                }

                // At a drive root GetDirectoryName returns null, which ends the loop.
                currentDirectory = Path.GetDirectoryName(currentDirectory);
            }

            return null;
        }

        /// <summary>
        /// Fetch all the calibration files.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, byte[]>> GetCalibrationFiles()
        {
            var calibrationPath = GetCalibrationDirectory();

            if (calibrationPath == null)
            {
                return new Dictionary<string, byte[]>();
            }

            Logger.Current.TraceEvent(TraceEventType.Verbose, 0, $"Diagnostic: Extracting Calibration files from '{calibrationPath}'");

            // Only the top level of the calibration folder is taken, with keys such as
            // Calibration\name.ext.
            return ExtractFiles(@"Calibration\", calibrationPath, @"*.*");
        }

        /// <summary>
        /// Fetch all the configurations files in one zip file.
        /// </summary>
        private static Dictionary<string, byte[]> GetConfigurationFiles()
        {
            // Reads every .config and .xml file directly in the application base directory, keyed
            // as Configuration\ plus the file name. pathCount relies on BaseDirectory ending with
            // a separator: base C:\app\ and file C:\app\a.config give Configuration\a.config. An
            // exception from File.ReadAllBytes leaves this method and fails the whole
            // configuration step.
            var configurationPath = AppDomain.CurrentDomain.BaseDirectory;

            Logger.Current.TraceEvent(TraceEventType.Verbose, 0, $"Diagnostic: Extracting Configuration files from '{Path.Combine(configurationPath, "Configuration\\")}'");

            var pathCount = configurationPath.Length;
            var dic = new Dictionary<string, byte[]>();
            Append(dic, Directory.GetFiles(configurationPath, "*.config", SearchOption.TopDirectoryOnly).ToDictionary(allFile =>
            {
                var relativePath = allFile.Remove(0, pathCount);
                return @"Configuration\" + relativePath;
            }, File.ReadAllBytes));

            Append(dic, Directory.GetFiles(configurationPath, "*.xml", SearchOption.TopDirectoryOnly).ToDictionary(allFile =>
            {
                var relativePath = allFile.Remove(0, pathCount);
                return @"Configuration\" + relativePath;
            }, File.ReadAllBytes));

            return dic;
        }

        /// <summary>
        /// Gets the drive information.
        /// </summary>
        /// <param name="driveName">Name of the drive.</param>
        /// <param name="driveInfo">The drive information.</param>
        private static MemoryStruct GetDriveInfo(string driveName, out DriveInfo driveInfo)
        {
            // Matches the drive by its exact Name, such as D:\, and returns null if there is no
            // such drive. If reading the sizes throws IOException, for example on a drive that is
            // not ready, the struct is still returned with the sizes at 0 and the name filled only
            // if it was read, and the out parameter becomes null.
            long totalSize = 0;
            long totalFreeSpace = 0;
            var name = string.Empty;
            driveInfo = DriveInfo.GetDrives().FirstOrDefault(t => t.Name == driveName);
            if (driveInfo != null)
            {
                try
                {
                    name = driveInfo.Name;
                    totalSize = driveInfo.TotalSize;
                    totalFreeSpace = driveInfo.TotalFreeSpace;
                }
                catch (IOException)
                {
                    driveInfo = null;
                }

                return new MemoryStruct
                {
                    Name = name,
                    TotalSpace = totalSize,
                    FreeSpace = totalFreeSpace
                };
            }

            return null;
        }

        private static Dictionary<string, byte[]> GetGRIPFiles(bool includeBigFiles)
        {
            // Gathers the LPR and auto exposure configuration, the LPR logs and the
            // VehicleDetection calibration; only with includeBigFiles does it add the
            // LprInformation and CalibrationWithEstimatedPose cache folders with all their
            // subfolders. Those two are the only sources scanned below their top level. Keys go
            // under GRIP\ and must not repeat across the Append calls, which throw on a duplicate.
            var resultFiles = new Dictionary<string, byte[]>();

            //GRIP
            var currentDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            var configuration = Path.Combine(currentDir.FullName, "LPR", "Config");
            Logger.Current.TraceEvent(TraceEventType.Verbose, 0, $"Diagnostic: Extracting LPR context files from '{configuration}'");
            Append(resultFiles, ExtractFiles(@"GRIP\LPR\Config", configuration, "*.config"));

            // Get AutoExposure
            var autoExposure = Path.Combine(currentDir.FullName, "Config", "AutoExposure");
            Logger.Current.TraceEvent(TraceEventType.Verbose, 0, $"Diagnostic: Extracting AutoExposure configuration from '{autoExposure}'");
            Append(resultFiles, ExtractFiles(@"GRIP\Config\AutoExposure", autoExposure, "*.xml"));

            // Camera*.xml files from the logs folder are filed beside the AutoExposure
            // configuration, under a Final subfolder rather than under Logs.
            Append(resultFiles, ExtractFiles(@"GRIP\Config\AutoExposure\Final", LogsDirectory, "Camera*.xml"));

            //LPR
            var lpr = Path.Combine(currentDir.FullName, "LPR");
            Logger.Current.TraceEvent(TraceEventType.Verbose, 0, $"Diagnostic: Extracting user changes from '{lpr}'");
            // The two patterns scan the same folder under the same archive prefix; their different
            // extensions keep the keys apart.
            Append(resultFiles, ExtractFiles(@"GRIP\LPR", lpr, "*.config"));
            Append(resultFiles, ExtractFiles(@"GRIP\LPR", lpr, "*.log"));

            // Add AutoExposure logs
            Logger.Current.TraceEvent(TraceEventType.Verbose, 0, $"Diagnostic: Extracting extra LPR logs from '{LogsDirectory}'");
            Append(resultFiles, ExtractFiles(@"GRIP\Logs", LogsDirectory, "Auto Exposure*.log"));

            var gripInformation = Path.Combine(GripCacheDir, "VehicleDetection");
            Logger.Current.TraceEvent(TraceEventType.Verbose, 0, $"Diagnostic: Extracting VehicleDetection calibration from {gripInformation}");
            Append(resultFiles, ExtractFiles(@"GRIP\VehicleDetection", gripInformation, @"*.*"));

            if (includeBigFiles)
            {
                var gripDirectory = Path.Combine(GripCacheDir, "LprInformation");
                Logger.Current.TraceEvent(TraceEventType.Verbose, 0, $"Diagnostic: Extracting last 10 issues from '{gripDirectory}'");
                Append(resultFiles, ExtractFiles(@"GRIP\LprInformation", gripDirectory, @"*.*", SearchOption.AllDirectories));

                var speedDirectory = Path.Combine(GripCacheDir, "CalibrationWithEstimatedPose");
                Logger.Current.TraceEvent(TraceEventType.Verbose, 0, $"Diagnostic: Extracting speed estimation from '{speedDirectory}'");
                Append(resultFiles, ExtractFiles(@"GRIP\CalibrationWithEstimatedPose", speedDirectory, @"*.*", SearchOption.AllDirectories));
            }

            return resultFiles;
        }

        /// <summary>
        /// Reads the hardware configuration file.
        /// </summary>
        private static byte[] GetHardwareConfigurationFile()
        {
            // Returns the file's bytes, or null if the file is absent or cannot be read; a read
            // failure is only logged as a warning. The request, logger, PlateReaderCustom, region
            // of interest and user configuration readers below follow the same pattern.
            Logger.Current.TraceEvent(TraceEventType.Verbose, 0, $"Diagnostic: Extracting hardware configuration file from '{HardwareConfigurationPath}'");

            try
            {
                if (File.Exists(HardwareConfigurationPath))
                {
                    return File.ReadAllBytes(HardwareConfigurationPath);
                }
            }
            catch (Exception)
            {
                Logger.Current.TraceEvent(TraceEventType.Warning, 0, $"Couldn't extract hardware configuration from '{HardwareConfigurationPath}'.");
            }

            return null;
        }

        /// <summary>
        /// Reads the license request file found beside the license.
        /// </summary>
        private static byte[] GetLicenseRequestFile(string licensePath, string licenseRequestFilename)
        {
            // Looks in the license file's folder; when the license path has no directory part, the
            // current directory (.) is used.
            string licenseRequestPath = Path.Combine(Path.GetDirectoryName(licensePath) ?? ".", licenseRequestFilename);
            Logger.Current.TraceEvent(TraceEventType.Verbose, 0, $"Diagnostic: Extracting license request file from '{licenseRequestPath}'");

            try
            {
                if (File.Exists(licenseRequestPath))
                {
                    return File.ReadAllBytes(licenseRequestPath);
                }
            }
            catch (Exception)
            {
                Logger.Current.TraceEvent(TraceEventType.Warning, 0, $"Couldn't extract license request file from '{licenseRequestPath}'.");
            }

            return null;
        }

        /// <summary>
        /// Reads the logger configuration file.
        /// </summary>
        private static byte[] GetLoggerConfigurationFile()
        {
            Logger.Current.TraceEvent(TraceEventType.Verbose, 0, $"Diagnostic: Extracting user configuration file from '{LoggerConfigurationPath}'");

            try
            {
                if (File.Exists(LoggerConfigurationPath))
                {
                    return File.ReadAllBytes(LoggerConfigurationPath);
                }
            }
            catch (Exception)
            {
                Logger.Current.TraceEvent(TraceEventType.Warning, 0, $"Couldn't extract logger configuration from '{LoggerConfigurationPath}'.");
            }

            return null;
        }

        /// <summary>
        /// Reads the PlateReader configuration file.
        /// </summary>
        private static byte[] GetPlateReaderCustomConfigFile()
        {
            Logger.Current.TraceEvent(TraceEventType.Verbose, 0, $"Diagnostic: Extracting PlateReaderCustom config file from '{PlateReaderCustomConfigPath}'");

            try
            {
                if (File.Exists(PlateReaderCustomConfigPath))
                {
                    return File.ReadAllBytes(PlateReaderCustomConfigPath);
                }
            }
            catch (Exception)
            {
                Logger.Current.TraceEvent(TraceEventType.Warning, 0, $"Couldn't extract PlateReaderCustom config from '{PlateReaderCustomConfigPath}'.");
            }

            return null;
        }

        /// <summary>
        /// Reads the region of interest configuration file.
        /// </summary>
        private static byte[] GetRegionOfInterestFile()
        {
            Logger.Current.TraceEvent(TraceEventType.Verbose, 0, $"Diagnostic: Extracting region of interest file from '{RegionOfInterestPath}'");

            try
            {
                if (File.Exists(RegionOfInterestPath))
                {
                    return File.ReadAllBytes(RegionOfInterestPath);
                }
            }
            catch (Exception)
            {
                Logger.Current.TraceEvent(TraceEventType.Warning, 0, $"Couldn't extract region of interest file from '{RegionOfInterestPath}'.");
            }

            return null;
        }

        /// <summary>
        /// Extract log file of Sharp Upgrade (bootup configuration updates).
        /// </summary>
        private static Dictionary<string, byte[]> GetSharpUpgradeLogs()
        {
            var resultFiles = new Dictionary<string, byte[]>();
            // Root of the drive that holds the application. For a root DirectoryInfo, Name is the
            // full root, such as C:\, so it works as a path for ExtractFiles. Only the two named
            // logs at the top of the root are taken, both under SharpUpgrade\SharpUpgrade\.
            var currentDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Root;

            Logger.Current.TraceEvent(TraceEventType.Verbose, 0, $"Diagnostic: Extracting Sharp upgrade logs from '{currentDir.Name}'");
            Append(resultFiles, ExtractFiles(@"SharpUpgrade\SharpUpgrade", currentDir.Name, "SharpUpgrade.log"));
            Append(resultFiles, ExtractFiles(@"SharpUpgrade\SharpUpgrade", currentDir.Name, "FwUpdate.log"));

            return resultFiles;
        }

        /// <summary>
        /// Retrieve UpdateService and WebUpdater log and configuration files.
        /// </summary>
        private static Dictionary<string, byte[]> GetUpdaterServiceFiles()
        {
            var resultFiles = new Dictionary<string, byte[]>();

            // The UpdaterService folder is looked up beside the application's folder: for a base
            // of C:\app\bin\ the parent is C:\app, and the config folder is C:\app\UpdaterService.
            // If the base directory has no parent, nothing is collected.
            var currentDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            if (currentDir.Parent == null)
            {
                return resultFiles;
            }

            var configurationPath = Path.Combine(currentDir.Parent.FullName, "UpdaterService");
            Logger.Current.TraceEvent(TraceEventType.Verbose, 0, $"Diagnostic: Extracting configuration file of the Updater Service in '{configurationPath}'");
            Append(resultFiles, ExtractFiles(@"UpdaterService\", configurationPath, "*.config"));

            Logger.Current.TraceEvent(TraceEventType.Verbose, 0, $"Diagnostic: Extracting logs file of the Updater Service in '{LogsDirectory}'");
            Append(resultFiles, ExtractFiles(@"UpdaterService\", LogsDirectory, @"UpdaterService.log"));

            Logger.Current.TraceEvent(TraceEventType.Verbose, 0, $"Diagnostic: Extracting logs file of the Web Updater in '{LogsDirectory}'");
            Append(resultFiles, ExtractFiles(@"UpdaterService\", LogsDirectory, "WebUpdater.log"));

            Logger.Current.TraceEvent(TraceEventType.Verbose, 0, $"Diagnostic: Extracting logs file of the Deployer in '{LogsDirectory}'");
            Append(resultFiles, ExtractFiles(@"UpdaterService\", LogsDirectory, "Lantedor.Deployer.log"));

            Logger.Current.TraceEvent(TraceEventType.Verbose, 0, $"Diagnostic: Extracting logs file of FwUpdate in '{LogsDirectory}'");
            Append(resultFiles, ExtractFiles(@"UpdaterService\", LogsDirectory, "FwUpdate.log"));

            Logger.Current.TraceEvent(TraceEventType.Verbose, 0, $"Diagnostic: Extracting logs file of Cuistot in '{LogsDirectory}'");
            Append(resultFiles, ExtractFiles(@"UpdaterService\", LogsDirectory, "Cuistot*.log"));

            return resultFiles;
        }

        /// <summary>
        /// Reads the user configuration file.
        /// </summary>
        private static byte[] GetUserConfigurationFile()
        {
            Logger.Current.TraceEvent(TraceEventType.Verbose, 0, $"Diagnostic: Extracting user configuration file from '{UserConfigurationPath}'");

            try
            {
                if (File.Exists(UserConfigurationPath))
                {
                    return File.ReadAllBytes(UserConfigurationPath);
                }
            }
            catch (Exception)
            {
                Logger.Current.TraceEvent(TraceEventType.Warning, 0, $"Couldn't extract user configuration from '{UserConfigurationPath}'.");
            }

            return null;
        }

        /// <summary>
        /// Fetch all installed files name and version.
        /// </summary>
        private static IEnumerable<FileVersion> InstalledFiles(string path)
        {
            // Yields executables first, then libraries, from the whole tree under path, skipping
            // anything inside a Transcripts folder. Name drops the first two characters of the
            // full path, so C:\app\x.exe becomes \app\x.exe. Version comes from the file's version
            // resource and is null when the file has none.
            foreach (var file in Directory.GetFiles(path, "*.exe", SearchOption.AllDirectories))
            {
                if (IsInTranscriptFolder(file))
                {
                    continue;
                }

                yield return new FileVersion { Name = file.Substring(2), Version = FileVersionInfo.GetVersionInfo(file).FileVersion };
            }

            foreach (var file in Directory.GetFiles(path, "*.dll", SearchOption.AllDirectories))
            {
                if (IsInTranscriptFolder(file))
                {
                    continue;
                }

                yield return new FileVersion { Name = file.Substring(2), Version = FileVersionInfo.GetVersionInfo(file).FileVersion };
            }
        }

        private static bool IsInTranscriptFolder(string filePath)
        {
            // Substring test on the directory path, so C:\app\Transcripts\a.dll and
            // C:\app\OldTranscripts\b.dll are both excluded; IsNullOrEmpty only guards paths that
            // have no directory part.
            var fileDirectory = Path.GetDirectoryName(filePath);
            return !string.IsNullOrEmpty(fileDirectory) && fileDirectory.Contains(TranscriptsFolder);
        }

        /// <summary>
        /// Reads the content of the specified file.
        /// </summary>
        /// <remarks>
        ///
        /// FileStreamWithFlush cannot be used here, because internally it does not use the ReadWrite
        /// share mode, which here is required because file that we read are open for writing.
        /// </remarks>
        private static byte[] ReadFileContent(string filePath)
        {
            // The 80000-byte buffer below stays under the 85000-byte size at which .NET places
            // arrays on the large object heap.
            var memoryStream = new MemoryStream();

            // Minimize array allocations:
            byte[] buffer = new byte[80000];
            using (var fs = System.IO.File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                int size;
                // Keeps reading while a read fills the whole buffer and stops after the first
                // shorter read; a 200000-byte file is read as 80000, 80000 and 40000 bytes. For a
                // file of exactly 160000 bytes the third read returns 0, continue jumps to the
                // condition, and 0 != 80000 ends the loop.
                do
                {
                    size = fs.Read(buffer, 0, buffer.Length);
                    if (size <= 0) continue;

                    memoryStream.Write(buffer, 0, size);
                } while (size == buffer.Length);
            }

            byte[] byteArray;
            // ToArray copies the bytes written so far into a new array of exactly that length.
            using (memoryStream)
            {
                byteArray = memoryStream.ToArray();
            }

            return byteArray;
        }

        /// <summary>
        /// Picks the first existing file among LicenseV2Path, NewLicensePath and OldLicensePath and
        /// reads all its bytes. Returns false with both outputs null when none exists. A read
        /// failure throws to the caller, which VerifyLicenseStatus turns into Unknown and
        /// DiagnosticFiles rethrows.
        /// </summary>
        private static bool RetrieveLicense(out string filename, out byte[] data)
        {
            filename = null;
            data = null;

            if (File.Exists(LicenseV2Path))
            {
                filename = LicenseV2Path;
            }
            else if (File.Exists(NewLicensePath))
            {
                filename = NewLicensePath;
            }
            else if (File.Exists(OldLicensePath))
            {
                filename = OldLicensePath;
            }

            // filename is still null here when no candidate exists, and the && keeps File.Exists
            // from being called with null.
            if (filename != null && File.Exists(filename))
            {
                data = File.ReadAllBytes(filename);
                return true;
            }

            Logger.Current.TraceEvent(TraceEventType.Warning, 0, "Could not extract license");

            filename = null;
            return false;
        }

        private static string SaveApplicationEventsToFile()
        {
            // The temporary file is EventViewerTempDir\Application.evt, and the same name is then
            // used for the archive entry.
            return SaveEventViewerLogType("Application", ApplicationEventFile);
        }

        private static string SaveSystemEventsToFile()
        {
            return SaveEventViewerLogType("System", SystemEventFile);
        }

        #endregion Methods
    }
}
