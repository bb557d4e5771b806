using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Lantedor.Updater.Shared.Diagnostics;

namespace Lantedor.Updater.Handlers.Diagnostics
{
    public sealed class ProcessAsUser
    {
        #region

        private const uint CreateUnicodeEnvironment = 0x00000400;
        private const int StartForceOnFeedback = 0x00000040;
        private const int StartUseShowWindow = 0x00000001;
        private const short SwShow = 5;
        private const uint TokenAssignPrimary = 0x00000001;
        private const uint TokenDuplicate = 0x00000002;
        private const uint TokenQuery = 0x00000008;

        #endregion

        #region Native Methods

        /// <summary>
        /// The close handle function closes an open object handle.
        /// </summary>
        /// <param name="hObject">[in] Handle to an open object. This parameter can be a pseudo handle or INVALID_HANDLE_VALUE.</param>
        /// <returns>
        /// If the function succeeds, the return value is nonzero.
        /// If the function fails, the return value is zero.
        /// </returns>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(ref IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

        /// <summary>
        /// Creates a new process and its primary thread. The new process runs in the security context of the user represented by the specified token.
        /// </summary>
        /// <param name="hToken">[in] Handle to the primary token that represents a user. </param>
        /// <param name="lpApplicationName">[in] Pointer to a null-terminated string that specifies the module to execute. The specified module can be a Windows-based application. It can be some other type of module (for example, MS-DOS or OS/2) if your operating system includes subsystems to support those types. The string can specify the full path and file name of the module to execute or it can specify a partial name. In the case of a partial name, the function uses the current drive and current directory to complete the specification. The function will not use the search path</param>
        /// <param name="lpCommandLine">[in, out] Pointer to a null-terminated string that specifies the command line to execute. The maximum length of this string is 32K characters. If lpApplicationName is NULL, the first white space-delimited token of the command line specifies the module name. If you are using a long file name that contains a space, use quoted strings to indicate where the file name ends and the arguments begin (see the explanation for lpApplicationName). If the file name does not contain an extension, .exe is appended. Therefore, if the file name extension is .com, this parameter must include the .com extension. If the file name ends in a period (.) with no extension, or if the file name contains a path, .exe is not appended. If the file name does not contain a directory path, the system searches for the executable file.</param>
        /// <param name="lpProcessAttributes">[in] Pointer to a SECURITY_ATTRIBUTES structure that determines whether the returned handle to the new process object can be inherited by child processes. If lpProcessAttributes is NULL or lpSecurityDescriptor is NULL, the process gets a default security descriptor and the handle cannot be inherited.</param>
        /// <param name="lpThreadAttributes">[in] Pointer to a SECURITY_ATTRIBUTES structure that determines whether the returned handle to the new thread object can be inherited by child processes. If lpThreadAttributes is NULL or lpSecurityDescriptor is NULL, the thread gets a default security descriptor and the handle cannot be inherited.</param>
        /// <param name="bInheritHandles">[in] If this parameter is TRUE, each inheritable handle in the calling process is inherited by the new process. If the parameter is FALSE, the handles are not inherited. Note that inherited handles have the same value and access privileges as the original handles.</param>
        /// <param name="dwCreationFlags">[in] Specifies additional flags that control the priority class and the creation of the process. </param>
        /// <param name="lpEnvironment">[in] Pointer to an environment block for the new process. If this parameter is NULL, the new process uses the environment of the calling process.</param>
        /// <param name="lpCurrentDirectory">[in] Pointer to a null-terminated string that specifies the full path to the current directory for the process. If lpCurrentDirectory is NULL, the new process is created with the same current drive and directory as the calling process. (This feature is provided primarily for shells that need to start an application and specify its initial drive and working directory.)</param>
        /// <param name="lpStartupInfo">[in] Pointer to a STARTUPINFO or STARTUPINFOEX structure.</param>
        /// <param name="lpProcessInformation">[out] Pointer to a PROCESS_INFORMATION structure that receives identification information about the new process.</param>
        /// <returns>If the function succeeds, the return value is nonzero.</returns>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine, ref SecurityAttributes lpProcessAttributes, ref SecurityAttributes lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref StartupInfo lpStartupInfo, out ProcessInformation lpProcessInformation);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);

        /// <summary>
        /// Creates a new access token that duplicates an existing token. This function can create either a primary token or an impersonation token.
        /// </summary>
        /// <param name="hExistingToken">[in] Handle to an access token opened with TOKEN_DUPLICATE access.</param>
        /// <param name="dwDesiredAccess">[in] Specifies the requested access rights for the new token.</param>
        /// <param name="lpThreadAttributes">[in, optional] Pointer to a SECURITY_ATTRIBUTES structure that determines whether the returned handle can be inherited by child processes.</param>
        /// <param name="impersonationLevel">[in] Specifies a value from the SECURITY_IMPERSONATION_LEVEL enumeration that indicates the impersonation level of the new token.</param>
        /// <param name="dwTokenType">[in] Specifies one of the following values from the TOKEN_TYPE enumeration.</param>
        /// <param name="phNewToken">[out] Pointer to a HANDLE variable that receives the new token.</param>
        /// <returns>If the function succeeds, the return value is nonzero.</returns>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess, ref SecurityAttributes lpThreadAttributes, int impersonationLevel, int dwTokenType, ref IntPtr phNewToken);

        /// <summary>
        /// Opens the access token associated with a process.
        /// </summary>
        /// <param name="processHandle">[in] Handle to the process whose access token is opened. The process must have the PROCESS_QUERY_INFORMATION access permission.</param>
        /// <param name="desiredAccess">[in] Specifies an access mask that specifies the requested types of access to the access token. These requested access types are compared with the discretionary access control list (DACL) of the token to determine which accesses are granted or denied.</param>
        /// <param name="tokenHandle">[out] Pointer to a handle that identifies the newly opened access token when the function returns.</param>
        /// <returns>If the function succeeds, the return value is nonzero.</returns>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, ref IntPtr tokenHandle);

        #endregion

        #region Public Methods

        /// <summary>
        /// Obtient le jeton du processus passé en paramètre.
        /// </summary>
        /// <param name="processId">Identifiant du processus à obtenir.</param>
        /// <returns>Le Jeton.</returns>
        public static IntPtr GetPrimaryToken(int processId)
        {
            var token = IntPtr.Zero;
            var primaryToken = IntPtr.Zero;

            Process proc;

            try
            {
                proc = Process.GetProcessById(processId);
            }
            catch (ArgumentException)
            {
                string details = String.Format("ProcessID {0} Not Available", processId);
                Logger.Instance.WriteError(details);
                return IntPtr.Zero;
            }

            bool ret = OpenProcessToken(proc.Handle, TokenDuplicate, ref token);
            if (ret)
            {
                var sa = new SecurityAttributes();
                sa.nLength = (uint)Marshal.SizeOf(sa);

                ret = DuplicateTokenEx(token, TokenAssignPrimary | TokenDuplicate | TokenQuery, ref sa,
                        (int)SecurityImpersonationLevel.SecurityIdentification, (int)TokenType.TokenPrimary,
                        ref primaryToken);
                CloseHandle(token);
                if (!ret)
                {
                    string details = String.Format("DuplicateTokenEx Error: {0}", Marshal.GetLastWin32Error());
                }
            }
            else
            {
                string details = String.Format("OpenProcessToken Error: {0}", Marshal.GetLastWin32Error());
            }

            return primaryToken;
        }

        /// <summary>
        /// Lance l'application passée en paramètre.
        /// </summary>
        /// <param name="appCmdLine">Chemin incluant le nom de l'application à lancer.</param>
        /// <param name="userToken">Jeton de l'utilisateur qui lance l'application.</param>
        /// <param name="processId">Identifiant du processus à lancer.</param>
        /// <returns>Vrai si le processus est lancé, faux sinon.</returns>
        public static bool Launch(string appCmdLine, IntPtr userToken, out int processId)
        {
            processId = -1;

            if (userToken == IntPtr.Zero)
            {
                return false;
            }

            IntPtr envBlock = GetEnvironmentBlock(userToken);
            bool result = LaunchProcessAsUser(appCmdLine, userToken, envBlock, out processId);
            if (envBlock != IntPtr.Zero)
            {
                DestroyEnvironmentBlock(envBlock);
            }

            return result;
        }
        #endregion

        #region Private Methods

        private static IntPtr GetEnvironmentBlock(IntPtr token)
        {
            var envBlock = IntPtr.Zero;
            bool retValue = CreateEnvironmentBlock(ref envBlock, token, false);
            if (!retValue)
            {
                string details = String.Format("CreateEnvironmentBlock Error: {0}", Marshal.GetLastWin32Error());
            }

            return envBlock;
        }

        private static bool LaunchProcessAsUser(string cmdLine, IntPtr token, IntPtr envBlock, out int processId)
        {
            processId = -1;

            ProcessInformation pi;
            var saProcess = new SecurityAttributes();
            var saThread = new SecurityAttributes();
            saProcess.nLength = (uint)Marshal.SizeOf(saProcess);
            saThread.nLength = (uint)Marshal.SizeOf(saThread);

            var si = new StartupInfo();
            si.cb = (uint)Marshal.SizeOf(si);

            // The parameter passed as a lpDesktop member of the STARTUPINFO structure to the CreateProcessAsUser function determines on which desktop and in which window station the created process runs.
            si.lpDesktop = "WinSta0\\Default";

            // The process can force the window to be activated when processing a shortcut by setting the dwFlags member 
            // of the STARTUPINFO structure passed to the CreateProcess function when creating the application. 
            // This flag is predominantly for debugging purposes and should not be set under normal conditions.
            si.dwFlags = StartForceOnFeedback | StartUseShowWindow;
            si.wShowWindow = SwShow;
            bool retValue = CreateProcessAsUser(token,
                null,
                cmdLine,
                ref saProcess,
                ref saThread,
                false,
                CreateUnicodeEnvironment,
                envBlock,
                null,
                ref si,
                out pi);
            if (retValue)
            {
                processId = (int)pi.dwProcessId;
            }
            else
            {
                int error = Marshal.GetLastWin32Error();
                string details = String.Format("CreateProcessAsUser Error: {0}", error);
            }

            return retValue;
        }

        #endregion
    }

    /// <summary>
    /// Creates and initializes process and thread objects.
    /// </summary>
    /// <remarks>
    /// See http://msdn.microsoft.com/library/en-us/dllproc/base/process_information.asp.
    /// </remarks>
    internal struct ProcessInformation
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public uint dwProcessId;
        public uint dwThreadId;
    }

    /// <summary>
    /// Contains information used in process creation-related functions.
    /// </summary>
    /// <remarks>
    /// See http://msdn.microsoft.com/library/en-us/dllproc/base/security_attributes_str.asp.
    /// </remarks>
    internal struct SecurityAttributes
    {
        public uint nLength;
        public IntPtr lpSecurityDescriptor;
        public bool bInheritHandle;
    }

    /// <summary>
    /// The SECURITY_IMPERSONATION_LEVEL enumeration is used with the DuplicateTokenEx function to define the type of token to create.
    /// </summary>
    internal enum SecurityImpersonationLevel
    {
        /// <summary>
        /// The server process cannot obtain identification information about the client, and it cannot impersonate the client.
        /// </summary>
        SecurityAnonymous = 0,

        /// <summary>
        /// The server process can obtain information about the client, such as security identifiers and privileges, but it cannot impersonate the client.
        /// </summary>
        SecurityIdentification = 1,

        /// <summary>
        /// The server process can impersonate the client's security context on its local system. The server cannot impersonate the client on remote systems.
        /// </summary>
        SecurityImpersonation = 2,

        /// <summary>
        /// The server process can impersonate the client's security context on remote systems.
        /// </summary>
        SecurityDelegation = 3
    }

    /// <summary>
    /// Specifies the window station, desktop, standard handles, and appearance of the main window for a process at creation time.
    /// </summary>
    /// <remarks>
    /// See http://msdn.microsoft.com/library/en-us/dllproc/base/startupinfo_str.asp.
    /// </remarks>
    internal struct StartupInfo
    {
        public uint cb;

        [MarshalAs(UnmanagedType.LPTStr)]
        public string lpReserved;

        [MarshalAs(UnmanagedType.LPTStr)]
        public string lpDesktop;

        [MarshalAs(UnmanagedType.LPTStr)]
        public string lpTitle;

        public uint dwX;
        public uint dwY;
        public uint dwXSize;
        public uint dwYSize;
        public uint dwXCountChars;
        public uint dwYCountChars;
        public uint dwFillAttribute;
        public uint dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public IntPtr lpReserved2;
        public IntPtr hStdInput;
        public IntPtr hStdOutput;
        public IntPtr hStdError;
    }

    /// <summary>
    /// The TOKEN_TYPE enumeration contains values that differentiate between a primary token and an impersonation token.
    /// </summary>
    internal enum TokenType
    {
        /// <summary>
        /// Indicates a primary token.
        /// </summary>
        TokenPrimary = 1,

        /// <summary>
        /// Indicates an impersonation token.
        /// </summary>
        TokenImpersonation = 2
    }
}
