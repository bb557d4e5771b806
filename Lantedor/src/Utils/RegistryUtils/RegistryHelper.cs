/*
 * Copies a registry key tree under the same parent key. Each key's values are written with their
 * original kinds before the copy descends into its subkeys, and CopyingValue is raised before
 * every value so a handler can skip it by setting Cancel. Also maps RegistryHive values to the
 * predefined native root handles and declares advapi32 entry points and constants for raw key
 * access. RegistryCopyEventArgs carries the destination key and value name to those handlers.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace Lantedor.Utils.RegistryUtils
{
    /// <summary>
    /// All members are static, so CopyingValue handlers stay attached for every copy in the process
    /// until they are removed.
    /// </summary>
    public static class TRegistryHelper
    {

        // Event definitions
        public delegate void RegistryCopyEventHandler(RegistryCopyEventArgs e);
        /// <summary>
        /// Invoked synchronously for each value. All subscribed handlers share one args object, so
        /// the Cancel value left after the last handler decides.
        /// </summary>
        public static event RegistryCopyEventHandler CopyingValue;

        // Base registry keys (as IntPtrs)
        public static readonly IntPtr HKEY_CLASSES_ROOT = new IntPtr(unchecked((int)0x80000000));
        /// <summary>
        /// Predefined root handle values. The unchecked cast makes each one a negative int, which
        /// IntPtr(int) sign-extends in a 64-bit process.
        /// </summary>
        public static readonly IntPtr HKEY_CURRENT_CONFIG = new IntPtr(unchecked((int)0x80000005));
        public static readonly IntPtr HKEY_CURRENT_USER = new IntPtr(unchecked((int)0x80000001));
        public static readonly IntPtr HKEY_DYN_DATA = new IntPtr(unchecked((int)0x80000006));
        public static readonly IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((int)0x80000002));
        public static readonly IntPtr HKEY_PERFORMANCE_DATA = new IntPtr(unchecked((int)0x80000004));
        public static readonly IntPtr HKEY_USERS = new IntPtr(unchecked((int)0x80000003));

        // Registry security levels
        public const int DACL_SECURITY_INFORMATION = 0x00000004;
        /// <summary>
        /// Access masks and security-information flags for the samDesired and SecurityInformation
        /// parameters of the calls below.
        /// </summary>
        public const int KEY_QUERY_VALUE = 0x0001;
        public const int KEY_NOTIFY = 0x0010;
        public const int STANDARD_RIGHTS_READ = 0x00020000;

        // Registry API functions
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegCloseKey(IntPtr hKey);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegGetKeySecurity(IntPtr hKey, int SecurityInformation, IntPtr pSecurityDescriptor, ref int lpcbSecurityDescriptor);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegNotifyChangeKeyValue(IntPtr hKey, bool bWatchSubtree, RegChangeNotifyFilter dwNotifyFilter, IntPtr hEvent, bool fAsynchronous);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegOpenKeyEx(IntPtr hKey, string subKey, uint options, int samDesired, out IntPtr phkResult);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegQueryValueEx(IntPtr hKey, string lpValueName, int lpReserved, out uint lpType, ref IntPtr lpData, ref int lpcbData);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegSetKeySecurity(IntPtr hKey, int SecurityInformation, IntPtr pSecurityDescriptor);

        public struct SECURITY_DESCRIPTOR
        {
            public byte revision;
            public byte size;
            public short control;
            public IntPtr owner;
            public IntPtr group;
            public IntPtr sacl;
            public IntPtr dacl;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool InitializeSecurityDescriptor(IntPtr pSecurityDescriptor, uint dwRevision);

        /// <summary>
        /// Copies keys from one part of the registry to another.
        /// </summary>
        /// <param name="parentKey"></param>
        /// <param name="keyNameToCopy"></param>
        /// <param name="newKeyName"></param>
        /// <returns>True on success</returns>
        public static bool CopyKey(Microsoft.Win32.RegistryKey parentKey, string keyNameToCopy, string newKeyName)
        {
            // CreateSubKey opens the destination if it already exists, so values with the same
            // names are overwritten and all other values are kept. OpenSubKey opens the source
            // read-only.
            using (RegistryKey destinationKey = parentKey.CreateSubKey(newKeyName))
            using (RegistryKey sourceKey = parentKey.OpenSubKey(keyNameToCopy))
            {
                RecurseCopyKey(sourceKey, destinationKey);
            }
            // Reached only when nothing threw, so failures show up as exceptions rather than as
            // false.
            return true;
        }

        /// <summary>
        /// LocalMachine yields HKEY_LOCAL_MACHINE, for example. Any value outside the seven cases
        /// throws InvalidEnumArgumentException and leaves iHive unchanged.
        /// </summary>
        public static void GetHiveInvokeParam(RegistryHive hive, ref IntPtr iHive)
        {
            switch (hive)
            {
                case RegistryHive.ClassesRoot:
                    iHive = HKEY_CLASSES_ROOT;
                    return;
                case RegistryHive.CurrentConfig:
                    iHive = HKEY_CURRENT_CONFIG;
                    return;
                case RegistryHive.CurrentUser:
                    iHive = HKEY_CURRENT_USER;
                    return;
                case RegistryHive.DynData:
                    iHive = HKEY_DYN_DATA;
                    return;
                case RegistryHive.LocalMachine:
                    iHive = HKEY_LOCAL_MACHINE;
                    return;
                case Microsoft.Win32.RegistryHive.PerformanceData:
                    iHive = HKEY_PERFORMANCE_DATA;
                    return;
                case RegistryHive.Users:
                    iHive = HKEY_USERS;
                    return;
                default:
                    throw new InvalidEnumArgumentException("hive", (int)hive, typeof(RegistryHive));
            }
        }

        /// <summary>
        /// Always returns true; no security access is changed.
        /// </summary>
        /// <returns>true</returns>
        public static bool SetRegAccess(RegistryHive registryHive, string subKey, RegistryHive registryHive2, string subKey2)
        {
            return true;
        }

        /// <summary>
        /// Returns true when nobody subscribes. Otherwise a fresh args object is made for each
        /// value with Cancel starting false, and copying goes ahead unless a handler set it.
        /// </summary>
        private static bool OnCopying(RegistryKey destinationKey, string valueName)
        {
            bool doCopy = true;

            // If event handler is defined and event listeners exist, let them 
            // decide whether to continue copying this value.
            if (CopyingValue != null)
            {
                RegistryCopyEventArgs args = new RegistryCopyEventArgs(destinationKey, valueName);
                CopyingValue(args);
                doCopy = !args.Cancel;
            }

            return doCopy;
        }
        /// <summary>
        /// Depth-first: all values of a key are written before any subkey is created. Every subkey
        /// is created in the destination even when it holds no values, so empty keys are
        /// reproduced.
        /// </summary>
        private static void RecurseCopyKey(RegistryKey sourceKey, RegistryKey destinationKey)
        {
            foreach (string valueName in sourceKey.GetValueNames())
            {
                if (OnCopying(destinationKey, valueName))
                {
                    object objValue = sourceKey.GetValue(valueName);
                    // Passing the source kind keeps the stored type, so a DWord stays a DWord
                    // instead of being inferred from the boxed object.
                    RegistryValueKind valKind = sourceKey.GetValueKind(valueName);
                    destinationKey.SetValue(valueName, objValue, valKind);
                }
            }
            foreach (string sourceSubkeyName in sourceKey.GetSubKeyNames())
            {
                using (RegistryKey sourceSubkey = sourceKey.OpenSubKey(sourceSubkeyName))
                using (RegistryKey destSubkey = destinationKey.CreateSubKey(sourceSubkeyName))
                {
                    RecurseCopyKey(sourceSubkey, destSubkey);
                }
            }
        }
    }

    /// <summary>
    /// This helper class is an EventArgs class for a specific copy event of 
    /// a registry key (copying of an individual value is being done).
    /// </summary>
    public class RegistryCopyEventArgs : CancelEventArgs
    {
        /// <summary>
        /// Assigned only in the constructor and exposed without setters, so Cancel is the only
        /// thing a handler can change.
        /// </summary>
        RegistryKey m_regKey;
        string m_sName;

        /// <summary>
        /// The destination registry key in which copying is about to occur.
        /// </summary>
        public RegistryKey Key
        {
            get
            {
                return m_regKey;
            }
        }

        /// <summary>
        /// The destination value name of the value about to be copied.
        /// </summary>
        public string Name
        {
            get
            {
                return m_sName;
            }
        }

        /// <summary>
        /// Constructs a new instance of this class.
        /// </summary>
        /// <param name="key">The destination registry key.</param>
        /// <param name="name">The name of the value to be copied.</param>
        public RegistryCopyEventArgs(RegistryKey key, string name)
        {
            m_regKey = key;
            m_sName = name;
        }
    }

}
