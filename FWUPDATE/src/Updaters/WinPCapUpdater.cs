/*
 * Installs or updates the WinPCap packet-capture driver, registered as the npf service, from
 * bundled files. The constructor loads this updater's file list and constants from the tool
 * manifest, including MainAssy, the driver file used to find and version the installed copy.
 * RefreshState must run first: it reads the driver's ImagePath, compares versions and sets
 * CurrentStatus, which PerformUpdate checks. PerformUpdate calls
 * SharpHalHelper.EnsureServiceStopped and then stops or creates npf. It copies six hash-checked
 * files into the Windows system folders, starts npf and finally calls EnsureServiceStarted.
 */
using Lantedor.Sharp.Firmware.Helpers;
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;
using static Lantedor.Sharp.Firmware.Helpers.DiskHelper;

namespace Lantedor.Sharp.Firmware.Updaters
{
    class WinPCapUpdater : IComponentUpdater
    {
        private readonly string m_mainAssy;
        private readonly Dictionary<string, string> m_manifest;
        /// <summary>
        /// Root hive name, joined with the partial path because Registry.GetValue takes a full key
        /// name.
        /// </summary>
        private const string NpfRegistryKeyPathMain = "HKEY_LOCAL_MACHINE";
        private const string NpfRegistryKeyPathPartial = @"SYSTEM\CurrentControlSet\Services\npf";

        private readonly string m_logPrefix;
        private ILogStream m_logStream;

        private readonly BundledFileHelper m_fileHelper;
        private string m_installedLocation;

        #region Log Helpers

        private void Log(string message)
        {
            if (m_logStream != null) m_logStream.WriteLine(m_logPrefix + ": " + message);
            else Console.WriteLine(m_logPrefix + ": " + message);
        }

        private void Log(string format, params object[] args)
        {
            if (m_logStream != null) m_logStream.WriteLine(m_logPrefix + ": " + string.Format(format, args));
            else Console.WriteLine(m_logPrefix + ": " + string.Format(format, args));
        }

        #endregion
        
        public WinPCapUpdater()
        {
            m_logPrefix = typeof(WinPCapUpdater).Name;

            var manifestParser = new ManifestXmlParser();
            m_manifest = manifestParser.LoadFilesFromManifest(m_logPrefix);
            var toolManifestConstants = manifestParser.LoadConstantsFromManifest(m_logPrefix);
            // If the manifest has no MainAssy constant, m_mainAssy stays null.
            toolManifestConstants.TryGetValue("MainAssy", out m_mainAssy);
            
            m_fileHelper = new BundledFileHelper(m_manifest);
            // Shares this updater's prefix, so helper messages carry the same tag.
            m_fileHelper.LogPrefix = m_logPrefix;
        }

        public string Name { get { return "WinPCap Driver"; } }

        public ILogStream LogStream
        {
            get { return m_logStream; }
            set
            {
                m_logStream = value;
                // Forwarded so that the file helper logs to the same stream.
                m_fileHelper.LogStream = value;
            }
        }

        public string InstalledVersion
        {
            get;
            private set;
        }

        public string AvailableVersion
        {
            get;
            private set;
        }

        public UpdateStatus CurrentStatus
        {
            get;
            private set;
        }

        public InputParameters InputParameter
        {
            get;
            set;
        }

        public List<NodeVersion> ListAvailableFileVersions()
        {
            // The list always holds a single entry, for the main driver file.
            List<NodeVersion> nodevlist = new List<NodeVersion>();
            var nodeVersion = GetNodeVersion(m_mainAssy);
            nodevlist.Add(nodeVersion);
            return nodevlist;
        }

        private NodeVersion GetNodeVersion(string fileName)
        {
            var nodeVersion = new NodeVersion();
            nodeVersion.ComponentName = this.Name;
            nodeVersion.FileName = fileName;
            nodeVersion.FileVersion = m_fileHelper.GetAssemblyVersion(m_fileHelper.GetFilePath(fileName));
            // Valid is false when the bundled file is missing, unreadable or absent from the
            // manifest, or when its hash differs.
            nodeVersion.Valid = m_fileHelper.CheckFile(fileName);
            return nodeVersion;
        }

        public void RefreshState(bool forceUpdate)
        {
            try
            {
                string installedLocation = GetInstalledPath(m_mainAssy);
                // Example: an ImagePath of system32\drivers\npf.sys gives system32\drivers\, so
                // the installed file is read from C:\Windows\system32\drivers\ plus MainAssy. A
                // rooted path replaces the C:\Windows\ prefix. With no recorded path, the file is
                // looked for directly in C:\Windows\.
                m_installedLocation = Path.Combine(@"C:\Windows\", installedLocation)
                                        ?? "";
                var installedAssyPath =
                        Path.Combine(m_installedLocation, m_mainAssy);
                // That call catches its own errors and returns "unknown", so "missing" below only
                // appears if building the path throws.
                InstalledVersion = m_fileHelper.GetAssemblyVersionfromFullPath(installedAssyPath);
            }
            catch
            {
                InstalledVersion = "missing";
            }

            try
            {
                // Throws when any bundled file fails its hash. AvailableVersion then becomes
                // "unknown", which DetermineCurrentStatus turns into RequiresManualUpdate, so a
                // damaged bundle is not installed.
                m_fileHelper.CheckManifest(); 
                
                AvailableVersion = m_fileHelper.GetAssemblyVersion( m_mainAssy );
            }
            catch
            {
                AvailableVersion = "unknown";
            }

            CurrentStatus = DetermineCurrentStatus(InstalledVersion, AvailableVersion, forceUpdate);
            Log("AvailableVersion = " + AvailableVersion);
            Log("InstalledVersion = " + InstalledVersion);
            Log("CurrentStatus = " + CurrentStatus);
        }

        public bool PerformUpdate(bool interactiveMode, out bool rebootRequired)
        {
            rebootRequired = false;

            // Any updates?
            if (InstalledVersion == null || AvailableVersion == null)
            {
                // Both values are assigned by RefreshState, so calling this before RefreshState
                // returns false.
                return false;
            }

            if (CurrentStatus != UpdateStatus.SafeUpdatePossible && CurrentStatus != UpdateStatus.UnsafeUpdatePossible)
            {
                return false;
            }

            Log("Starting {0} update", Name);

            bool result;
            try
            {
                // Stopped before the driver is touched; the finally block starts it again whatever
                // the outcome.
                SharpHalHelper.EnsureServiceStopped(m_logStream);
                var diskHelper = new DiskHelper(m_logStream);

                // An empty installed path means no usable ImagePath was found, so the npf service
                // is created instead of stopped.
                if (!GetInstalledPath(m_mainAssy).Equals(""))
                {
                    ServiceController sc = new ServiceController("npf");
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        sc.Stop();
                        // If the service does not stop within 30 seconds, WaitForStatus throws.
                        // The catch below then records a failed update.
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                    sc.Close();
                    result = true;
                }
                else
                {
                    // The exit code of sc is not checked; success is judged by whether the
                    // service's registry key exists afterwards. The binpath is relative to the
                    // Windows folder.
                    diskHelper.ExecuteProcess("sc", "create npf type= kernel start= auto error= normal binpath= \"system32\\drivers\\npf.sys\" DisplayName= \"NetGroup Packet Filter Driver\"", "");
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(NpfRegistryKeyPathPartial, true))
                    {
                        if (key != null)
                        {
                            // Writes WOW64 = 1 and TimestampMode = 0 as DWORD values under the new
                            // service key.
                            key.SetValue("WOW64", 1, RegistryValueKind.DWord);
                            key.SetValue("TimestampMode", 0, RegistryValueKind.DWord);
                            result = true;
                        }
                        else
                        {
                            Log("Could not install service for {0} ", Name);
                            result = false;
                        }
                    }
                }

                if (result)
                {
                    //Copy files
                    bool copied = FileCopy("Packet_32.dll", @"C:\Windows\SysWOW64\Packet.dll");
                    // The non-short-circuit &= still attempts every copy after a failure, so all
                    // problems are logged in one run. 32-bit builds go to SysWOW64 and 64-bit
                    // builds to System32, which is the layout 64-bit Windows uses.
                    copied &= FileCopy("Packet_64.dll", @"C:\Windows\System32\Packet.dll");
                    copied &= FileCopy("wpcap_32.dll", @"C:\Windows\SysWOW64\wpcap.dll");
                    copied &= FileCopy("wpcap_64.dll", @"C:\Windows\System32\wpcap.dll");
                    copied &= FileCopy("pthreadVC.dll", @"C:\Windows\SysWOW64\pthreadVC.dll");
                    copied &= FileCopy("npf.sys", @"C:\Windows\System32\drivers\npf.sys");
                    Thread.Sleep(1000);
                    if (copied)
                    {
                        ServiceController sc = new ServiceController("npf");
                        // Only a stopped service is started; any other state is left for the check
                        // below.
                        if (sc.Status == ServiceControllerStatus.Stopped)
                        {
                            sc.Start();
                        }
                        Thread.Sleep(3000);
                        sc.Close();

                        // A new controller is used because ServiceController caches Status until
                        // it is refreshed. The three-second wait above gives the driver time to
                        // reach Running.
                        sc = new ServiceController("npf");
                        result = (sc.Status == ServiceControllerStatus.Running);
                        sc.Close();
                        if (!result)
                        {
                            Log("Could not start service for {0} ", Name);
                        }
                    }
                    else
                    {
                        Log("Could not copy all driver files for {0} ", Name);
                        result = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Can't control {0} ({1})", Name, ex.Message);
                result = false;
            }
            finally
            {
                // Runs on success, on failure and after exceptions. It does not run for the early
                // returns above, which happen before the service is stopped.
                SharpHalHelper.EnsureServiceStarted(m_logStream);
            }

            Log("Update {0}", result ? "successful" : "failed");
            return result;
        }

        private static UpdateStatus DetermineCurrentStatus(string installedVersion, string availableVersion, bool forceUpdate)
        {
            var parsedInstalledVersion = Version.Parse("0.0.0.0");
            try
            {
                parsedInstalledVersion = new Version(installedVersion);
            }
            catch
            {
                // cannot parse the installed version
                // leave the parse as "0.0.0.0"
            }

            try
            {
                var parsedAvailableVersion = new Version(availableVersion);
                var result = parsedInstalledVersion < parsedAvailableVersion || forceUpdate ? UpdateStatus.SafeUpdatePossible : UpdateStatus.UpToDate;
                return result;
            }
            catch
            {
                // Reached when the available version cannot be parsed, for instance "unknown".
                // forceUpdate does not override this case.
                return UpdateStatus.RequiresManualUpdate;
            }
        }

        private string GetInstalledPath(string mainAssy)
        {
            string installedPath;
            string installedLocation;
            try
            {
                // Registry.GetValue returns null when the key is missing, and "" when only the
                // ImagePath value is missing.
                var path = (string) Registry.GetValue(NpfRegistryKeyPathMain + @"\" + NpfRegistryKeyPathPartial, "ImagePath", "");
                installedLocation = path;
            }
            catch (Exception)
            {
                Log("WinPCap have never been installed");
                installedLocation = "";
            }
            try
            {
                // Example: "system32\drivers\npf.sys" has its last backslash at index 16, giving
                // the file name "npf.sys" and the path "system32\drivers\". With no backslash,
                // last is -1 and the path comes out empty. A null location throws here and also
                // yields "".
                var last = installedLocation.LastIndexOf('\\');
                var installedMainAssy = installedLocation.Substring((last + 1));
                if (!installedMainAssy.Equals( mainAssy ))
                {
                    // The mismatch is only logged; the directory part is still used.
                    Log("Warning: Assembly name on Registry does not match the Installer: " + installedMainAssy);
                }
                installedPath = installedLocation.Remove(last + 1);
            }
            catch (Exception)
            {
                installedPath = "";
            }
            return installedPath;
        }

        /// <summary>
        /// destDir is the full destination file path, not a folder. WriteAllBytes creates or
        /// overwrites that file.
        /// </summary>
        private bool FileCopy(string fileName, string destDir)
        {
            var bundledFilesPath = m_fileHelper.GetBundledFilesPath();
            var manifestHasKey = m_manifest.ContainsKey(fileName);
            if (!manifestHasKey)
            {
                Log("Warning: File not included in Manifest: " + fileName);
                return false;
            }
            else if (File.Exists(bundledFilesPath + @"\" + fileName))
            {
                // The bytes are hashed and written from the same buffer, so what is installed is
                // exactly what was verified.
                var content = File.ReadAllBytes(bundledFilesPath + @"\" + fileName);
                if (!HashMatches(content, m_manifest[fileName]))
                {
                    Log("Warning: Bad SHA-1 hash for bundled file: " + fileName);
                    return false;
                }
                // Write errors are not caught here; they reach the catch in PerformUpdate.
                File.WriteAllBytes(destDir, content);
            }
            else
            {
                Log("Warning: File not included in bundle: " + fileName);
                return false;
            }
            return true;
        }

        private static bool HashMatches(byte[] content, string expectedHash)
        {
            byte[] hash;
            using (var sha1 = SHA1.Create())
            {
                hash = sha1.ComputeHash(content);
            }
            // BitConverter.ToString gives upper-case pairs joined by dashes. Removing the dashes
            // leaves 40 hex characters, which are compared ignoring case against the manifest
            // digest.
            var actual = BitConverter.ToString(hash).Replace("-", "");
            return string.Equals(actual, expectedHash, StringComparison.OrdinalIgnoreCase);
        }
    }
}
