/*
 * Writes settings files received through the API into the application folder, after reading the
 * Plate Reader version from the assembly versions XML among them and checking that it is not newer
 * than the running assembly. Each incoming name is matched ignoring case against
 * KnownSettings.SupportedSettings. Unknown files are logged and skipped, and known files not
 * marked CanBeUpdated are skipped silently. Updatable files are renamed to .bak and then
 * overwritten. Every failure is logged and returned as false rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using QualaZo.Common.Utilities.Files;
using System.Linq;
using System.Reflection;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Diagnostics;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Entities;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Utils
{
	using Logger = Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Diagnostics.Logger;
	public static class SettingsImporter
	{
        /// <summary>
        /// Compared ignoring case with the Name entries of the versions XML.
        /// SettingsZip.InstalledFiles drops the first two characters of each path, so an install
        /// under C:\Qualazo\PlateReader yields exactly these strings.
        /// </summary>
        public const string OldPlateReaderName = @"\Qualazo\PlateReader\Lantedor.LicensePlateManagement.PlateReader.exe";
        public const string NewPlateReaderName = @"\Qualazo\PlateReader\Sharp.PlateReader.exe";
        
        private const string BackupExtension = ".bak";

		/// <summary>
		/// Override settings with the settings given from the API.
		/// </summary>
		/// <param name="settings"></param>
		/// <returns></returns>
		public static bool OverrideSettings(IDictionary<string, byte[]> settings)
		{
		    try
			{
				// Null when the versions XML is absent, names neither executable, or holds an
				// unparsable version, and in that case nothing is written.
				var settingsVersion = GetVersion(settings);
				if (settingsVersion == null)
				{
					return false;
				}

				var currentVersion = GetCurrentVersion();
				if (!SettingsAreComingFromCompatibleVersion(settingsVersion, currentVersion))
				{
				    var message = $"We can't import settings coming from version '{settingsVersion}' (newer than '{currentVersion}')";
				    Logger.Current.TraceEvent(TraceEventType.Warning, 0, message);
					return false;
				}

				foreach (var settingsFileName in settings)
				{
				    var settingFile = KnownSettings.SupportedSettings.FirstOrDefault(sf => string.Equals(sf.FileName, settingsFileName.Key, StringComparison.InvariantCultureIgnoreCase));
					if (settingFile == null)
					{
						Logger.Current.TraceEvent(TraceEventType.Information, 0, $"Settings file '{settingsFileName.Key}' is irrelevant and therefore will not be copied in the file system.");
					}
					else if (settingFile.CanBeUpdated)
					{
						Logger.Current.TraceEvent(TraceEventType.Information, 0, $"Settings in file '{settingsFileName.Key}' will be overwritten ({settingsFileName.Value.Length} bytes).");
						// The file is written under the known entry's RelativePath below the base
						// directory, using the known FileName rather than the incoming key's
						// spelling.
						var completeFolderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, settingFile.RelativePath);
						var completeFilePath = Path.Combine(completeFolderPath, settingFile.FileName);
						// The rename comes before the write, so if the write then fails the
						// previous content is left in the .bak file.
						BackupExistingFile(completeFilePath);
						FileDirect.WriteAllBytes(completeFilePath, settingsFileName.Value);
					}
				}
				// True only means the version check passed and nothing threw; skipped files do not
				// affect it.
				return true;
			}
			catch (Exception ex)
			{
			    // Files already written before the exception stay written.
			    Logger.Current.TraceEvent(TraceEventType.Error, 0, $"Exception occured while overriding Sharp settings: {ex}");
				return false;
			}
		}

		/// <summary>
		///  The last column (build number) of the two versions is not taken in consideration when comparing them.
		/// </summary>
		/// <param name="settingsVersion"></param>
		/// <param name="currentVersion"></param>
		/// <returns></returns>
		private static bool SettingsAreComingFromCompatibleVersion(Version settingsVersion, Version currentVersion)
		{
			if ((settingsVersion == null) || (currentVersion == null))
			{
				return false;
			}

			var settingsVersionWithoutBuild = new Version(settingsVersion.Major, settingsVersion.Minor);
			var currentVersionWithoutBuild = new Version(currentVersion.Major, currentVersion.Minor);

			if (settingsVersionWithoutBuild > currentVersion)
			{
				return false;
			}
			return true;
		}

		private static Version GetCurrentVersion()
		{
			var version = Assembly.GetExecutingAssembly().GetName().Version;
			return version;
		}

		/// <summary>
		/// Return the version of the Plate Reader present in setting files.
		/// </summary>
		/// <param name="settingFiles"></param>
		/// <returns></returns>
		private static Version GetVersion(IDictionary<string, byte[]> settingFiles)
		{
            // Try to get AssemblyVersions.XML file to determine the real version
		    var versionsFile = settingFiles.FirstOrDefault(sf => string.Equals(sf.Key, AssembliesVersionXmlSerializer.FileName, StringComparison.InvariantCultureIgnoreCase));
			// With no match, FirstOrDefault yields a default KeyValuePair whose Key is null, which
			// is how absence is detected.
			if (versionsFile.Key == null)
			{
				return null;
			}

			var assemblyVersionSerializer = new AssembliesVersionXmlSerializer();
			var serializedTextValue = System.Text.Encoding.UTF8.GetString(versionsFile.Value);
			var fileVersions = assemblyVersionSerializer.Deserialize(serializedTextValue);

			foreach (var fileVersion in fileVersions)
			{
			    // The first entry naming either executable decides: a parsable version is returned
			    // at once, otherwise the loop breaks and null follows the final warning.
			    if ((string.Compare(fileVersion.Name, OldPlateReaderName, true) == 0) || (string.Compare(fileVersion.Name, NewPlateReaderName, true) == 0))
			    {
			        if (Version.TryParse(fileVersion.Version, out Version version))
			        {
			            return version;
			        }
			        else
			        {
			            const string message = @"Cannot determine version of '{0}' from {1} file: ""{2}"".";
			            Logger.Current.TraceEvent(TraceEventType.Warning, 0, string.Format(message, fileVersion.Name, AssembliesVersionXmlSerializer.FileName, fileVersion.Version));
			            break;
			        }
			    }
			}

		    const string errorMessage = @"Can't find PlateReader to determine its version from {0} file.";
		    Logger.Current.TraceEvent(TraceEventType.Warning, 0, string.Format(errorMessage, AssembliesVersionXmlSerializer.FileName));
			return null;
		}

	    /// <summary>
	    /// Rename the existing file if it exists.
	    /// </summary>
	    /// <param name="filePath"></param>
	    private static void BackupExistingFile(string filePath)
        {
            var file = new FileInfo(filePath);
            if (!file.Exists)
            {
                return;
            }

            Logger.Current.TraceEvent(TraceEventType.Information, 0, $"Renaming file {file.Name} to {file.Name + BackupExtension}");
            // Only one backup is kept, so user.config becomes user.config.bak. Any older .bak is
            // deleted first because MoveTo fails when the destination exists.
            var newName = file.FullName + BackupExtension;
            if (File.Exists(newName))
            {
                File.Delete(newName);
            }
            file.MoveTo(newName);
        }
	}
}
