/*
 * Builds a settings export archive in a caller's stream. It holds the hardware, user and logger
 * configuration files from the hardware abstraction layer, three .config files from the
 * application folder, and a generated versions XML listing every .exe and .dll installed there.
 * All entries go under one folder named after the current local time. Any file that is absent or
 * cannot be generated is listed in a _Parts Missing.txt entry and makes the result false, as does
 * any exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Diagnostics;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Entities;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;
using Sharp.Hal.Emulator;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Utils
{
    using Logger = Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Diagnostics.Logger;
    internal static class SettingsZip
    {
        /// <summary>
        /// Read once from HardwareAbstractionFactory.Current when the class is first used, so a
        /// later change of the current factory is not seen here.
        /// </summary>
        private static readonly string HardwareConfigurationPath = HardwareAbstractionFactory.Current.Files.HardwareConfigurationPath;
        private static readonly string LoggerConfigurationPath = HardwareAbstractionFactory.Current.Files.LoggerConfigurationPath;
        private static readonly string UserConfigurationPath = HardwareAbstractionFactory.Current.Files.UserConfigurationPath;

        /// <summary>
        /// Thie method will save all the informations regarding the settings in a stream (that should be an archive).
        /// This method will return true if all the settings files have been saved in the stream, false otherwise (if at least one file is missing).
        /// </summary>
        /// <param name="saveStream"></param>
        /// <returns></returns>
        public static bool GenerateSettingsZipFile(Stream saveStream)
        {
            var bRet = true;
            // The time uses hyphens instead of colons, as HH-mm-ss. The trailing backslash turns
            // every entry name into a path inside that folder.
            var datetimeFolder = $"Settings [{DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss")}]\\";
            var applicationPath = AppDomain.CurrentDomain.BaseDirectory;

            try
            {
                Logger.Current.TraceEvent(TraceEventType.Information, 0, @"START generating settings informations for export.");
                var listMissingPart = new StringBuilder();
                // leaveOpen is true so the caller's stream stays usable. Disposing the archive at
                // the end of this block writes its directory, so saveStream is complete only
                // afterwards.
                using (var zipArchive = new ZipArchive(saveStream, ZipArchiveMode.Create, true))
                {
                    AddConfigFile(zipArchive, datetimeFolder, HardwareConfigurationPath, ref listMissingPart);
                    AddConfigFile(zipArchive, datetimeFolder, UserConfigurationPath, ref listMissingPart);
                    AddConfigFile(zipArchive, datetimeFolder, Path.Combine(applicationPath, "PlateReader.config"), ref listMissingPart);
                    AddConfigFile(zipArchive, datetimeFolder, Path.Combine(applicationPath, "Sharp.PlateReader.exe.config"), ref listMissingPart);
                    AddConfigFile(zipArchive, datetimeFolder, Path.Combine(applicationPath, "Sharp.Extensions.dll.config"), ref listMissingPart);
                    // The versions XML is generated rather than read, so a failure there is
                    // reported under its file name just like a missing file.
                    if (!AppendFileVersion(zipArchive, datetimeFolder)) listMissingPart.AppendLine(AssembliesVersionXmlSerializer.FileName);
                    AddConfigFile(zipArchive, datetimeFolder, LoggerConfigurationPath, ref listMissingPart);
                    if (listMissingPart.Length > 0)
                    {
                        // Each missing name is on its own line. ASCII encoding turns any non-ASCII
                        // character in a name into a question mark.
                        AddEntryToZip(zipArchive, datetimeFolder + "_Parts Missing.txt", Encoding.ASCII.GetBytes(listMissingPart.ToString()));
                        bRet = false;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Current.TraceEvent(TraceEventType.Error, 0, "Unable to generate settings zip file: {0}", e);
                bRet = false;
            }
            finally
            {
                Logger.Current.TraceEvent(TraceEventType.Information, 0, @"DONE generating settings informations for export.");
            }
            return bRet;
        }

        private static void AddConfigFile(ZipArchive zipArchive, string baseFolder, string sourceFile, ref StringBuilder listMissingPart)
        {
            if (File.Exists(sourceFile))
            {
                // The whole file is read into memory and stored under baseFolder by its bare file
                // name, without its source directory.
                AddEntryToZip(zipArchive, baseFolder + (Path.GetFileName(sourceFile) ?? ""), File.ReadAllBytes(sourceFile));
            }
            else
            {
                listMissingPart.AppendLine(Path.GetFileName(sourceFile));
            }
        }

        private static void AddEntryToZip(ZipArchive zipArchive, string fileName, byte[] bytes)
        {
            // The entry stream is disposed before returning because in Create mode ZipArchive
            // allows only one entry to be open for writing at a time.
            var zipFileEntry = zipArchive.CreateEntry(fileName);
            Logger.Current.TraceEvent(TraceEventType.Verbose, 0, $@"ZIP file: Adding '{fileName}' ({bytes.Length} bytes).");

            using (var stream = zipFileEntry.Open())
            {
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        private static bool AppendFileVersion(ZipArchive zipArchive, string baseFolder)
        {
            try
            {
                Logger.Current.TraceEvent(TraceEventType.Verbose, 0, "Settings: Appending File Version");

                // InstalledFiles is lazy, so the directory scan runs inside Serialize below and
                // its exceptions are caught here as well.
                var installedFilesInfo = InstalledFiles(AppDomain.CurrentDomain.BaseDirectory);

                using (MemoryStream buffer = new MemoryStream())
                {
                    // The writer is disposed before ToArray so its buffered text is flushed, and
                    // ToArray still works on the closed MemoryStream. Its default UTF-8 encoding
                    // matches the UTF-8 decoding in SettingsImporter.GetVersion.
                    using (StreamWriter writer = new StreamWriter(buffer))
                    {
                        AssembliesVersionXmlSerializer assembliesVersionXmlSerializer = new AssembliesVersionXmlSerializer();
                        writer.Write(assembliesVersionXmlSerializer.Serialize(installedFilesInfo));
                    }
                    AddEntryToZip(zipArchive, baseFolder + AssembliesVersionXmlSerializer.FileName, buffer.ToArray());
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Current.TraceEvent(TraceEventType.Error, 0, $@"AppendFileVersion error: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Look for all EXE and DLL in the specified path and return the list.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        static System.Collections.Generic.IEnumerable<FileVersion> InstalledFiles(string path)
        {
            // Searches all subdirectories, and every .exe is listed before any .dll.
            foreach (string exeFile in System.IO.Directory.GetFiles(path, "*.exe", System.IO.SearchOption.AllDirectories))
            {
                // Skip files in Transcript folders.
                if (IsInTranscriptFolder(exeFile))
                {
                    continue;
                }
                // Substring(2) drops the first two characters of the full path, such as the C: of
                // C:\..., leaving a path that starts with a backslash.
                yield return new FileVersion { Name = exeFile.Substring(2), Version = System.Diagnostics.FileVersionInfo.GetVersionInfo(exeFile).FileVersion };
            }
            foreach (string dllFile in System.IO.Directory.GetFiles(path, "*.dll", System.IO.SearchOption.AllDirectories))
            {
                // Skip files in Transcript folders.
                if (IsInTranscriptFolder(dllFile))
                {
                    continue;
                }
                yield return new FileVersion { Name = dllFile.Substring(2), Version = System.Diagnostics.FileVersionInfo.GetVersionInfo(dllFile).FileVersion };
            }
        }

        private static bool IsInTranscriptFolder(string filePath)
        {
            var file = Path.GetDirectoryName(filePath);
            // A case-sensitive substring test on the whole directory path, so a file under any
            // ancestor folder whose name contains Transcripts, such as OldTranscripts, is
            // excluded.
            return !string.IsNullOrEmpty(file) && file.Contains("Transcripts");
        }
    }
}
