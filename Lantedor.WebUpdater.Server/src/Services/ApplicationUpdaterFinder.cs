/*
 * Finds cached update packages under basePath\Cache\<application folder>. Each version has its own
 * folder, and a NoVersion folder holds the current package. A package is described by an XML file
 * named after the application type with a .bin extension, which is deserialized into UpdateInfo.
 * When a package is missing, the lookups return an empty UpdateInfo instead of throwing. Other
 * helpers list the files in a version folder, read an executable's file version, and read a
 * version file at the cache root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Environment;
using Lantedor.WebUpdater.DataContracts;

namespace Lantedor.WebUpdater.Services
{
    internal sealed class ApplicationUpdaterFinder
    {
        public static string GetCacheFolder(string basePath)
        {
            return Path.Combine(basePath, "Cache");
        }

        /// <summary>
        /// For example, basePath D:\Data gives D:\Data\Cache\&lt;application folder&gt;\NoVersion.
        /// The folder name comes from StoreFolderNames.
        /// </summary>
        public static string GetNoVersionFolder(string basePath, ApplicationType applicationType)
        {
            string cacheFolder = Path.Combine(basePath, "Cache");
            string applicationFolder = Path.Combine(cacheFolder, StoreFolderNames.GetApplicationFolder(applicationType));
            return Path.Combine(applicationFolder, "NoVersion");
        }

        public static string GetVersionFolder(string basePath, ApplicationType applicationType, string version)
        {
            string cacheFolder = Path.Combine(basePath, "Cache");
            string applicationFolder = Path.Combine(cacheFolder, StoreFolderNames.GetApplicationFolder(applicationType));
            return Path.Combine(applicationFolder, version);
        }

        /// <summary>
        /// GetVersionInfo throws FileNotFoundException if the executable is missing, and new
        /// Version throws if FileVersion is null or not in a.b[.c[.d]] form.
        /// </summary>
        public Version FindApplicationFileVersion(string basePath, ApplicationType applicationType)
        {
            string noVersionFolder = GetNoVersionFolder(basePath, applicationType);
            string applicationExecutable = Path.Combine(noVersionFolder, StoreExecutableNames.GetExecutableVersion(applicationType));

            // In this case, we need to read informations not in XML contained in the Data.bin but rather
            // read the actual file
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(applicationExecutable);
            Version fileVersion = new Version(fileVersionInfo.FileVersion);

            return fileVersion;
        }

        public UpdateInfo FindApplicationUpdate(string basePath, ApplicationType applicationType)
        {
            string noVersionFolder = GetNoVersionFolder(basePath, applicationType);

            // Build data.bin file name
            string dataFileName = applicationType + ".bin";
            string dataFilePath = Path.Combine(noVersionFolder, dataFileName);
            if(!File.Exists(dataFilePath))
            {
                DirectoryInfo cacheFolder = new DirectoryInfo(noVersionFolder);
                // With no NoVersion .bin, the method looks at the application folder. If that
                // folder is missing, the result is an empty UpdateInfo.
                if(cacheFolder.Parent == null || !Directory.Exists(cacheFolder.Parent.FullName))
                {
                    return UpdateInfo.BuildEmptyUpdateInfo(applicationType);
                }

                string versionFolder = cacheFolder.Parent.FullName;
                string[] binFiles = Directory.GetDirectories(versionFolder);
                // The array holds subfolders, not files. Exactly one subfolder is taken as the
                // version name, and zero or several give an empty result. If that single folder is
                // NoVersion itself, the static overload checks the same missing file and also
                // returns empty.
                if(binFiles.Length == 1)
                {
                    return FindApplicationUpdate(basePath, applicationType, new DirectoryInfo(binFiles.First()).Name);
                }
                return UpdateInfo.BuildEmptyUpdateInfo(applicationType);
            }

            // Deserialize the XML
            using(FileStream dataFileStream = File.OpenRead(dataFilePath))
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(UpdateInfo));
                return (UpdateInfo) xmlSerializer.Deserialize(dataFileStream);
            }
        }

        /// <summary>
        /// This static overload looks only in the named version folder and gives an empty
        /// UpdateInfo when the .bin file is absent.
        /// </summary>
        public static UpdateInfo FindApplicationUpdate(string basePath, ApplicationType applicationType, string currentVersion)
        {
            string version = GetVersionFolder(basePath, applicationType, currentVersion);

            // Build data.bin file name
            string dataFileName = applicationType + ".bin";
            string dataFilePath = Path.Combine(version, dataFileName);
            if(!File.Exists(dataFilePath))
            {
                return UpdateInfo.BuildEmptyUpdateInfo(applicationType);
            }

            // Deserialize the XML
            using(FileStream dataFileStream = File.OpenRead(Path.Combine(version, dataFileName)))
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(UpdateInfo));
                return (UpdateInfo) xmlSerializer.Deserialize(dataFileStream);
            }
        }

        public static System.Collections.Generic.IList<UpdateFile> FindUpdateFiles(string basePath, ManifestMetadata manifestMetadata, ApplicationType applicationType, string version)
        {
            var versionFolder = GetVersionFolder(basePath, applicationType, version);

            // Directory.GetFiles throws DirectoryNotFoundException if the version folder does not
            // exist. The search includes all subfolders.
            var files = Directory.GetFiles(versionFolder, "*.*", SearchOption.AllDirectories);
            var updateFiles = new System.Collections.Generic.List<UpdateFile>();
            foreach (string filepath in files)
            {
                var info = new FileInfo(filepath);
                // Files ending in .part are skipped. The comparison is case-sensitive, so a file
                // ending in ".PART" is still included.
                if (!string.Equals(info.Extension, ".part", StringComparison.CurrentCulture))
                {
                    updateFiles.Add(new UpdateFile(manifestMetadata, new FileInfo(filepath), versionFolder, true));
                }
            }

            return updateFiles;
        }

        /// <summary>
        /// The version is read from SharpOSUpdate.version in the cache folder, with
        /// Environment.NewLine sequences removed, so "1.2\r\n" becomes "1.2" on Windows. A missing
        /// file gives an empty string.
        /// </summary>
        public string FindUpdateVersion(string basePath)
        {
            string cacheFolder = GetCacheFolder(basePath);
            string versionFilePath = Path.Combine(cacheFolder, "SharpOSUpdate.version");
            if (File.Exists(versionFilePath))
            {
                string version = File.ReadAllText(versionFilePath);
                return version.Replace(Environment.NewLine, string.Empty);
            }
            return string.Empty;
        }
    }
}
