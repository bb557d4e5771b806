using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.IO
{
    /// <summary>
    /// Logs off, shuts down, reboots or suspends the machine (RestartOptions holds the EWX_ values
    /// of ExitWindowsEx; Suspend and Hibernate go through SetSuspendState). The shutdown privilege
    /// is enabled on the process token first. Callers reach it only where the platform can reboot.
    /// </summary>
    public static class WindowsController
    {
        private const int EWX_FORCE = 0x00000004;
        private const int TOKEN_ADJUST_PRIVILEGES = 0x0020;
        private const int TOKEN_QUERY = 0x0008;
        private const int SE_PRIVILEGE_ENABLED = 0x00000002;
        private const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";

        public static void ExitWindows(RestartOptions how, bool force)
        {
            if (how == RestartOptions.Suspend || how == RestartOptions.Hibernate)
            {
                if (!SetSuspendState(how == RestartOptions.Hibernate, force, false))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                return;
            }

            EnableShutdownPrivilege();
            var flags = (int)how | (force ? EWX_FORCE : 0);
            if (!ExitWindowsEx(flags, 0))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        private static void EnableShutdownPrivilege()
        {
            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out var token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                var privileges = new TokenPrivileges { PrivilegeCount = 1, Attributes = SE_PRIVILEGE_ENABLED };
                if (!LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, out privileges.Luid) ||
                    !AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                CloseHandle(token);
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TokenPrivileges
        {
            public int PrivilegeCount;
            public long Luid;
            public int Attributes;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ExitWindowsEx(int flags, int reason);

        [DllImport("powrprof.dll", SetLastError = true)]
        private static extern bool SetSuspendState(bool hibernate, bool forceCritical, bool disableWakeEvent);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, int desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TokenPrivileges newState, int bufferLength, IntPtr previousState, IntPtr returnLength);
    }
}
