/*
 * Verifies, installs and removes the files shipped in a "Files" folder beside the running
 * assembly. A manifest drives all of it: it maps each relative file name to its expected SHA-1 hex
 * digest. CheckManifest hashes every listed file and throws if any fails, while CheckFile answers
 * the same question for one name as a bool. ReplaceAllFiles copies every manifest entry into a
 * target directory. DeleteDeprecatedFiles removes top-level files there that the manifest does not
 * list, and both retry read-only or locked files. Log output goes to the assigned ILogStream, or
 * to the console when none is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Lantedor.Sharp.Firmware.Helpers
{
    class BundledFileHelper
    {
        private const string FilesDir = "Files";

        /// <summary>
        /// Keys are file names relative to the bundled files folder and values are SHA-1 digests as
        /// hex. Digests are compared ignoring case, so either letter case works.
        /// </summary>
        private readonly Dictionary<string, string> m_manifest;
        private string m_logPrefix;
        private readonly string m_filesDirectory;
        private ILogStream m_logStream;

        /// <summary>
        /// One hash instance is reused for every file this object hashes.
        /// </summary>
        private readonly SHA1 m_sha1;

        public BundledFileHelper(Dictionary<string, string> manifest)
        {
            m_manifest = manifest;
            m_logPrefix = typeof(BundledFileHelper).Name;

            // Resolves to the executing assembly's directory plus "Files". If the directory name
            // comes back null, the empty string turns it into a relative "Files" path under the
            // current directory.
            m_filesDirectory = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", FilesDir);
            m_sha1 = SHA1.Create();
        }

        public ILogStream LogStream
        {
            set
            {
                m_logStream = value;
            }
        }

        public string LogPrefix
        {
            set
            {
                m_logPrefix = value;
            }
        }

        #region Log Helpers

        private void Log(string message)
        {
            // Falls back to the console so that messages are not lost before a stream is assigned.
            if (m_logStream != null) m_logStream.WriteLine(m_logPrefix + ": " + message);
            else Console.WriteLine(m_logPrefix + ": " + message);
        }

        private void Log(string format, params object[] args)
        {
            if (m_logStream != null) m_logStream.WriteLine(m_logPrefix + ": " + string.Format(format, args));
            else Console.WriteLine(m_logPrefix + ": " + string.Format(format, args));
        }

        #endregion

        public void CheckManifest()
        {
            // Becomes true once any entry fails. The loop still checks the remaining entries, so
            // every bad file is logged before the throw.
            var allVerified = false;

            Log("Bundled files integrity check");
            foreach (var item in m_manifest)
            {
                try
                {
                    var file = GetFilePath(item.Key);
                    var expectedHash = item.Value;
                    var hash = GetSha1Hash(file);
                    // Ignoring case lets the manifest hold upper- or lower-case hex, while
                    // GetSha1Hash always yields lower case.
                    if (string.Compare(hash, expectedHash, true, CultureInfo.InvariantCulture) != 0)
                    {
                        Log("Bad SHA-1 hash for file {0} (got {1})", item.Key, hash);
                        allVerified = true;
                    }
                }
                catch
                {
                    // Any exception while opening or hashing counts as a failed entry, for example
                    // a missing or locked file.
                    Log("Could not read required file: {0}", item.Key);
                    allVerified = true;
                }
            }

            // as apparently "There is no such thing as a hard exit in C#"
            // we raise an exception here instead, and let the calling code
            // be the one exiting
            if (allVerified)
            {
                // With an empty manifest the loop never runs and nothing is thrown.
                throw new Exception("Check update manifest failure");
            }
        }

        public bool CheckFile(string fileName)
        {
            var isChecked = true;
            try
            {
                string expectedHash;
                // Manifest keys use forward slashes, so "sub\a.dll" is looked up as "sub/a.dll".
                // The disk path below keeps the name exactly as given.
                var transformedFileName = fileName.Replace("\\", "/");
                m_manifest.TryGetValue( transformedFileName, out expectedHash);

                var file = GetFilePath(fileName);
                var hash = GetSha1Hash(file);
                // A name absent from the manifest leaves expectedHash null. Any string compares
                // greater than null, so the result is false.
                if (string.Compare(hash, expectedHash, true, CultureInfo.InvariantCulture) != 0)
                {
                    isChecked = false;
                }
            }
            catch
            {
                isChecked = false;
            }
            return isChecked;
        }

        private bool ReplaceFile(string file, string destDir)
        {
            var srcFile = GetFilePath(file);
            // Keeps the relative path inside destDir, so a key with a subfolder lands in the
            // matching subfolder. That subfolder must already exist, or every copy attempt throws.
            var destFile = Path.Combine(destDir, file);

            // Allows up to five attempts with a five-second sleep after each failure. A file that
            // stays locked therefore costs about 25 seconds before the method gives up.
            for (var i = 0; i < 5; ++i)
            {
                // Manage locked files. This actually only works with patches and not files open for write.
                try
                {
                    var attr = File.GetAttributes(destFile);
                    if ((attr & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        Log("Removing read-only flag on {0}", destFile);
                        // XOR clears the flag here because this branch only runs when the flag is
                        // set. All other attributes are kept.
                        File.SetAttributes(destFile, attr ^ FileAttributes.ReadOnly);
                    }
                }
                catch (FileNotFoundException)
                {
                    // The file may not already be there.
                }
                catch (Exception ex)
                {
                    // Ignore the locked file and continue updating other files.
                    Log("Error ({0})", ex.Message);
                    Thread.Sleep(5000);
                    continue;
                }

                try
                {
                    Log("Replacing {0}", destFile);
                    // Overwrites any existing file. If the copy fails, the next pass starts again
                    // from the attribute step.
                    File.Copy(srcFile, destFile, true);
                }
                catch (Exception ex)
                {
                    // The file may not already be there.
                    // Ignore the locked file and continue updating other files.
                    Log("Error ({0})", ex.Message);
                    Thread.Sleep(5000);
                    continue;
                }

                return true;
            }

            Log("Giving up");
            return false;
        }

        private bool DeleteFile(string file, string destDir)
        {
            if (file == null || destDir == null)
                return false;

            var destFile = Path.Combine(destDir, file);
            // A missing file returns false at once, with no retry and no log line.
            if (!File.Exists(destFile))
            {
                return false;
            }
            
            // Same retry scheme as ReplaceFile but with one-second waits, so at most about five
            // seconds are spent per file.
            for (var i = 0; i < 5; ++i)
            {
                // Manage locked files. This actually only works with patches and not files open for write.
                try
                {
                    var attr = File.GetAttributes(destFile);
                    if ((attr & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        Log("Removing read-only flag on {0}", destFile);
                        File.SetAttributes(destFile, attr ^ FileAttributes.ReadOnly);
                    }
                }
                catch (FileNotFoundException)
                {
                    // The file may not already be there.
                }
                catch (Exception ex)
                {
                    // Ignore the locked file and continue updating other files.
                    Log("Error ({0})", ex.Message);
                    Thread.Sleep(1000);
                    continue;
                }

                try
                {
                    Log("Deleting {0}", file);
                    File.Delete(destFile);
                }
                catch (Exception ex)
                {
                    // The file may not already be there.
                    // Ignore the locked file and continue updating other files.
                    Log("Error ({0})", ex.Message);
                    Thread.Sleep(1000);
                    continue;
                }

                return true;
            }

            Log("Giving up");
            return false;
        }

        public bool ReplaceAllFiles(string destDir)
        {
            // Stops at the first file that cannot be replaced. Files copied before it stay
            // replaced.
            foreach (var file in m_manifest)
            {
                if (!ReplaceFile(file.Key, destDir))
                {
                    Log("Aborting update");
                    return false;
                }
            }
            return true;
        }

        public bool DeleteDeprecatedFiles(List<string> exceptedFiles, string destDir)
        {
            List<string> installedFiles = new List<string>();
            // Only the top level of destDir is scanned. Names are compared without their directory
            // part and ignoring case.
            foreach (var installedFile in Directory.GetFiles(destDir))
            {
                installedFiles.Add(Path.GetFileName(installedFile));
            }
            List<string> manifestFiles = new List<string>(m_manifest.Keys);
            // Example: installed {a.dll, B.DLL, log.txt}, manifest {a.dll, b.dll} and exceptions
            // {log.txt} leave nothing to delete. Without the exception, log.txt would be deleted.
            List<string> deprecatedFiles = installedFiles.Except(manifestFiles, StringComparer.OrdinalIgnoreCase).ToList();
            deprecatedFiles = deprecatedFiles.Except(exceptedFiles, StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var deprecatedFile in deprecatedFiles)
            {
                if (!DeleteFile(deprecatedFile, destDir))
                {
                    Log("Failed to delete deprecated file: " + deprecatedFile);                    
                }
            }
            // Always returns true; a failed delete is only logged.
            return true;
        }

        /// <summary>
        /// The version number of the specified bundled file.
        /// </summary>
        /// <param name="fileName">file name inside the bundled files directory</param>
        /// <returns>The Version number of the specified file</returns>
        public string GetAssemblyVersion(string fileName)
        {
            try
            {
                // Returns the FileVersion from the file's version resource. Any exception, such as
                // a missing file, yields "unknown" instead of throwing.
                var assemblyInfo = FileVersionInfo.GetVersionInfo(GetFilePath(fileName));
                return assemblyInfo.FileVersion;
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// The version number of the file, when its full path is given.
        /// </summary>
        /// <param name="fileFullPathName">The assembly's location</param>
        /// <returns>The Version number of the specified file</returns>
        public string GetAssemblyVersionfromFullPath(string fileFullPathName)
        {
            try
            {
                var assemblyInfo = FileVersionInfo.GetVersionInfo(fileFullPathName);
                return assemblyInfo.FileVersion;
            }
            catch
            {
                return "unknown";
            }
        }

        public string GetFilePath(string name)
        {
            // If name is already rooted, Path.Combine returns it unchanged rather than joining it
            // to the folder.
            return Path.Combine(m_filesDirectory, name);
        }

        public string GetBundledFilesPath()
        {
            return m_filesDirectory;
        }

        private string GetSha1Hash(string path)
        {
            byte[] hash;
            // Opened read-only. A file that another process holds locked makes this throw, and
            // callers treat that as a failed check.
            using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                hash = m_sha1.ComputeHash(fileStream);
            }

            var sb = new StringBuilder();
            for (int i = 0; i < hash.Length; ++i)
            {
                // Writes two lower-case hex digits per byte, so the 20-byte SHA-1 result becomes a
                // 40-character string.
                sb.Append(hash[i].ToString("x2"));
            }
            return sb.ToString();
        }
    }
}
