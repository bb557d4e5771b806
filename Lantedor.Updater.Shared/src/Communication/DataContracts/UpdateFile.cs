/*
 * Describes one file of an update package: its path relative to the update folder, its length, its
 * SHA-512 hash and the manifest metadata it belongs to. The public constructor derives the
 * relative path from the full path and the folder. It gets the hash through a cached ".part" file
 * next to the file, which is created on first use under a process-wide lock. IsFileValid compares
 * another file on disk with this description by existence, length and hash. Static helpers write
 * and read the ".version" file that holds a package name for an application type.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Threading;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Environment;

namespace Lantedor.Updater.Shared.Communication.DataContracts
{
    [DataContract(Name = "UpdateFile", Namespace = "http://schemas.datacontract.org/2004/07/Lantedor.Updater.Shared")]
    [Serializable]
    public sealed partial class UpdateFile
    {
        /// <summary>
        /// Serializes GetHash across all instances in the process, so two threads never both create
        /// or read a ".part" file at the same time.
        /// </summary>
        private static readonly object HashFileCreationSyncRoot = new object();
        /// <summary>
        /// This flag is not serialized, so a deserialized instance reads false here and IsFileValid
        /// compares hashes instead of forcing an update.
        /// </summary>
        [IgnoreDataMember]
        private readonly bool m_isFileDownloaded;
        [DataMember]
        private FileInfo m_fileInfo;
        [DataMember]
        private byte[] m_hash;

        public ApplicationType ApplicationType
        {
            get { return ManifestMetadata.ApplicationType; }
        }

        public string ApplicationVersion
        {
            get { return ManifestMetadata.ApplicationVersion; }
        }

        /// <summary>
        /// Gets a value indicating if the file actually exists on disk.
        /// </summary>
        public bool Exists
        {
            get { return m_fileInfo.Exists; }
        }

        public string FullName
        {
            get { return m_fileInfo.FullName; }
        }

        /// <summary>
        /// Gets the file SHA
        /// </summary>
        public byte[] Hash
        {
            get { return m_hash; }
        }

        public bool IsDeployer
        {
            // Matches on the file name only, using current-culture case-insensitive comparison.
            get { return string.Equals(Name, "Lantedor.Deployer.exe", StringComparison.CurrentCultureIgnoreCase); }
        }

        public bool IsPartOfUpgradeInfrastructure
        {
            get { return IsDeployer || IsUpgradeVersionFile; }
        }

        /// <summary>
        /// Gets a value telling if this file is used for upgrade version detection of new available package.
        /// </summary>
        public bool IsUpgradeVersionFile
        {
            get { return Name.EndsWith(".version", StringComparison.InvariantCultureIgnoreCase); }
        }

        /// <summary>
        /// Return the file length
        /// </summary>
        [DataMember]
        public long Length { get; private set; }

        [DataMember]
        public ManifestMetadata ManifestMetadata { get; private set; }

        public string Name
        {
            get { return m_fileInfo.Name; }
        }
        
        /// <summary>
        /// Path of the file relative to the downloaded manifest.
        /// </summary>
        [DataMember]
        public string RelativeFilePath { get; private set; }

        public string RelativeFolderPath
        {
            // For the relative path "bin\a.dll" this gives "bin"; for a file directly in the
            // update folder it gives an empty string.
            get { return Path.GetDirectoryName(RelativeFilePath); }
        }

        public UpdateType UpdateType
        {
            get { return ManifestMetadata.UpdateType; }
        }

        public UpdateFile(ManifestMetadata manifestMetadata, FileInfo fileInfo, string updateFolder)
            : this(manifestMetadata, fileInfo, updateFolder, false)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateFile" /> class.
        /// </summary>
        /// <param name="fileInfo">The file info.</param>
        /// <param name="isFileDownloaded">if set to <c>true</c> no hash is computed for the file. The reason is that if we are here ; it is because we just downloaded the file!</param>
        public UpdateFile(ManifestMetadata manifestMetadata, FileInfo fileInfo, string updateFolder, bool isFileDownloaded)
        {
            if (manifestMetadata == null)
            {
                throw new ArgumentNullException("manifestMetadata");
            }

            if (fileInfo == null)
            {
                throw new ArgumentNullException("fileInfo");
            }
            if (string.IsNullOrEmpty(updateFolder))
            {
                throw new ArgumentNullException("updateFolder");
            }

            ManifestMetadata = manifestMetadata;
            m_fileInfo = fileInfo;
            m_isFileDownloaded = isFileDownloaded;
            if (!string.IsNullOrEmpty(updateFolder))
            {
                updateFolder += @"\"; // This is to avoid including the update folder in the relative path, but for some wierd reasons, we need this particular folder separator.
            }

            RelativeFilePath = m_fileInfo.FullName.Substring(updateFolder.Length, m_fileInfo.FullName.Length - updateFolder.Length);

            // A missing file or a just-downloaded file keeps this empty hash.
            m_hash = new byte[0];

            // A missing file returns here before Length is set, so its Length stays 0.
            if (!Exists)
            {
                return;
            }

            // If we just downloaded the file there is no need to compute its hash since it is the same.
            if (!CanBypassHashComputation())
            {
                m_hash = GetHash(BuildHashFileName(m_fileInfo.FullName));                
            }

			Length = fileInfo.Length;
        }

        /// <summary>
        /// Takes the relative path, length and hash as given, with no disk access and no null check
        /// on relativeFilePath or hash.
        /// </summary>
        internal UpdateFile(ManifestMetadata manifestMetadata, FileInfo fileInfo, long length, string relativeFilePath, byte[] hash)
        {
            if (manifestMetadata == null)
            {
                throw new ArgumentNullException("manifestMetadata");
            }

            if (fileInfo == null)
            {
                throw new ArgumentNullException("fileInfo");
            }
            ManifestMetadata = manifestMetadata;
            m_fileInfo = fileInfo;
            RelativeFilePath = relativeFilePath;
            m_hash = hash;
            Length = length;
        }

        public static string BuildHashFileName(string fileName)
        {
            // The sidecar name appends ".part" to the full name, so "a.dll" gives "a.dll.part";
            // IsHashFile and ComputeHashAndCreateFile depend on this naming.
            return fileName + ".part";
        }

        public static UpdateFile BuildUpgradeVersionFile(string path, ManifestMetadata manifestMetadata)
        {
            // The file name is the application folder name for the type with ".version" appended.
            // Its first line holds the package name, and FindUpgradeVersion reads it back by the
            // same name.
            var fileName = Path.Combine(path, string.Format("{0}{1}", StoreFolderNames.GetApplicationFolder(manifestMetadata.ApplicationType), ".version"));
            using (var sw = new StreamWriter(fileName))
            {
                sw.WriteLine(manifestMetadata.PackageName);
            }

            // Passing path as the update folder makes the relative path just the file name; the
            // constructor also hashes the file and creates its ".part" file.
            return new UpdateFile(manifestMetadata, new FileInfo(fileName), path);
        }

        public static string FindUpgradeVersion(string path, ApplicationType applicationType)
        {
            if(Directory.Exists(path) == false) return string.Empty;

            var files = Directory.GetFiles(path, StoreFolderNames.GetApplicationFolder(applicationType) + ".version");
            var versionFile = files.FirstOrDefault();
            if (string.IsNullOrEmpty(versionFile))
            {
                return string.Empty;
            }

            string version;
            using (var sr = new StreamReader(versionFile))
            {
                // Only the first line is returned; an empty file yields null rather than an empty
                // string.
                version = sr.ReadLine();
            }

            return version;
        }

        public static bool IsHashFile(FileInfo fileInfo)
        {
            return string.Equals(fileInfo.Extension, @".part",
                                 StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Changes the path of the file this instance refers to so that the original relative path is preserved but rebased on the folder given into argument.
        /// </summary>
        /// <param name="newFolder">The new folder.</param>
        public void ChangeFolder(string newFolder)
        {
            // Keeps the relative folder and the name but replaces the old root. Example: relative
            // path "bin\a.dll" and newFolder "D:\store" give "D:\store\bin\a.dll". Hash, length
            // and relative path are unchanged.
            var folder = Path.Combine(newFolder, RelativeFolderPath);
            m_fileInfo = new FileInfo(Path.Combine(folder, m_fileInfo.Name));
        }

        public override bool Equals(object obj)
        {
            var updateFile = obj as UpdateFile;
            if (updateFile == null)
            {
                return false;
            }

            // Two files are equal when their relative paths match ignoring case and their
            // application versions match. Hash, length and location on disk are ignored, and
            // GetHashCode uses the same two parts.
            return RelativeFilePath.ToLowerInvariant() == updateFile.RelativeFilePath.ToLowerInvariant() &&
                string.Equals(ApplicationVersion, updateFile.ApplicationVersion, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Returns a hash code for the current instance.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object" />.
        /// </returns>
        public override int GetHashCode()
        {
            return RelativeFilePath.ToLowerInvariant().GetHashCode() ^ StringComparer.CurrentCultureIgnoreCase.GetHashCode(ApplicationVersion);
        }

        public bool IsFileValid(FileInfo otherFileInfo)
        {
            if (otherFileInfo == null)
            {
                return false;
            }

            if (otherFileInfo.Exists == false)
            {
                return false;
            }

            if (Length != otherFileInfo.Length)
            {
                return false;
            }

            // An instance built from a just-downloaded file holds an empty hash, so it reports the
            // other file as invalid, which causes it to be updated.
            if (CanBypassHashComputation())
            {
                Diagnostics.Logger.Instance.WriteInfo(Diagnostics.TraceSourceType.UpdaterService,
                                                      "The file '" + otherFileInfo.Name +
                                                      "' will be updated.");
                return false;
            }

            Diagnostics.Logger.Instance.WriteInfo(Diagnostics.TraceSourceType.UpdaterService,
                                                  "Computing hash of file '" + otherFileInfo.Name + "'.");

            // Hashes the whole other file with SHA-512 and compares the result with the stored
            // hash.
            return IsHashEqualTo(ComputeHash(otherFileInfo));
        }

        public bool IsHashEqualTo(byte[] hash)
        {
            return HashAreEquals(Hash, hash);
        }

        public override string ToString()
        {
            // A null hash is printed as empty.
            return string.Format("{0} {1}", m_fileInfo.Name, BitConverter.ToString(Hash ?? new byte[0]));
        }

        private static byte[] ComputeHash(FileSystemInfo file)
        {
            using (Stream srcStream = File.OpenRead(file.FullName))
            {
                return ComputeHash(srcStream);
            }
        }

        private static byte[] ComputeHash(Stream srcStream)
        {
            var sha = new SHA512Managed();
            return sha.ComputeHash(srcStream);
        }

        private static byte[] ComputeHashAndCreateFile(string hashFilePath)
        {
            string fileName = Path.Combine(Path.GetDirectoryName(hashFilePath), Path.GetFileNameWithoutExtension(hashFilePath));

            byte[] hash;
            using (Stream srcStream = File.OpenRead(fileName))
            {
                hash = ComputeHash(srcStream);
                // The hash is written as raw bytes with no length prefix, which is what
                // ReadHashFile reads back with ReadAllBytes.
                using (var writer = new BinaryWriter(File.Create(hashFilePath)))
                {
                    writer.Write(hash);
                }
            }
            return hash;
        }

        private static byte[] GetHash(string hashFilePath)
        {
            byte[] hash;

            // The existence test and the file creation both run under the lock, so two threads
            // cannot interleave between them.
            Monitor.Enter(HashFileCreationSyncRoot);
            try
            {
                hash = File.Exists(hashFilePath) ? ReadHashFile(hashFilePath) : ComputeHashAndCreateFile(hashFilePath);
            }
            finally
            {
                Monitor.Exit(HashFileCreationSyncRoot);
            }
            return hash;
        }

        private static byte[] ReadHashFile(string hashFilePath)
        {                  
            return File.ReadAllBytes(hashFilePath);
        }

        private bool CanBypassHashComputation()
        {
            return m_isFileDownloaded;
        }
    }
}
