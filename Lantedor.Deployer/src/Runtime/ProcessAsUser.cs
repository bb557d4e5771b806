namespace Lantedor.Deployer.Runtime
{
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;

    // reference at http://msdn.microsoft.com/en-us/library/ms682434(VS.85).aspx
    internal struct ProcessInformation
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public uint   dwProcessId;
        public uint   dwThreadId;
    }

    internal struct SecurityAttributes
    {
        public uint   nLength;
        public IntPtr lpSecurityDescriptor;
        public bool   bInheritHandle;
    }

    internal enum SecurityImpersonationLevel
    {
        SecurityAnonymous,
        SecurityIdentification,
        SecurityImpersonation,
        SecurityDelegation,
    }

    // reference at http://msdn.microsoft.com/en-us/library/ms682812(VS.85).aspx
    public struct StartupInfo
    {
        public uint      cb;
        public string    lpReserved;
        public string    lpDesktop;
        public string    lpTitle;
        public uint      dwX;
        public uint      dwY;
        public uint      dwXSize;
        public uint      dwYSize;
        public uint      dwXCountChars;
        public uint      dwYCountChars;
        public uint      dwFillAttribute;
        public uint      dwFlags;
        public short     wShowWindow;
        public short     cbReserved2;
        public IntPtr    lpReserved2;
        public IntPtr    hStdInput;
        public IntPtr    hStdOutput;
        public IntPtr    hStdError;
    }

    internal enum TokenType
    {
        TokenPrimary       = 1,
        TokenImpersonation = 2
    }

    public class ProcessAsUser
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(ref IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CreateProcessAsUser(
            IntPtr                 hToken,
            string                 lpApplicationName,
            string                 lpCommandLine,
            ref SecurityAttributes lpProcessAttributes,
            ref SecurityAttributes lpThreadAttributes,
            bool                   bInheritHandles,
            uint                   dwCreationFlags,
            IntPtr                 lpEnvironment,
            string                 lpCurrentDirectory,
            ref StartupInfo        lpStartupInfo,
            out ProcessInformation lpProcessInformation);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(
            IntPtr                 hExistingToken, 
            uint                   dwDesiredAccess,
            ref SecurityAttributes lpThreadAttributes,
            int                    impersonationLevel,
            int                    dwTokenType,
            ref IntPtr             phNewToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, ref IntPtr tokenHandle);

        private const uint CreateUnicodeEnvironment = 0x00000400;
        private const int StartForceOnFeedback      = 0x00000040;
        private const int StartUseShowWindow        = 0x00000001;
        private const uint TokenAssignPrimary = 0x00000001;
        private const uint TokenDuplicate     = 0x00000002;
        private const uint TokenQuery         = 0x00000008;
        private const short SwShow            = 5;

        public static IntPtr GetPrimaryToken(int processId)
        {
            IntPtr token = IntPtr.Zero;
            IntPtr primaryToken = IntPtr.Zero;

            // Get the process with the principal's session handle.
            Process process = null;
            try
            {
                process = Process.GetProcessById(processId);
            }
            catch(ArgumentException)
            {
                return IntPtr.Zero;
            }

            // Get the current token.
            bool result = OpenProcessToken(process.Handle, TokenDuplicate, ref token);
            if (result)
            {
                // Duplicate the current token to make it primary.
                SecurityAttributes sa = new SecurityAttributes();
                sa.nLength = (uint) Marshal.SizeOf(sa);

                result = DuplicateTokenEx(token, TokenAssignPrimary | TokenQuery | TokenDuplicate, ref sa,
                    (int) SecurityImpersonationLevel.SecurityIdentification, 
                    (int) TokenType.TokenPrimary, 
                    ref primaryToken);

                // Close the old token handle.
                CloseHandle(token);

                if (!result)
                {
                    string.Format("DuplicateTokenEx Error: {0}", Marshal.GetLastWin32Error());
                }
            }
            else
            {
                string.Format("OpenProcessToken Error: {0}", Marshal.GetLastWin32Error());
            }

            return primaryToken;
        }
        
        public static bool Launch(string appCmdLine, IntPtr userToken, out int processId)
        {
            processId = -1;
            if (userToken == IntPtr.Zero)
            {
                return false;
            }

            // Invoke a function to get the environment block.
            IntPtr envBlock = GetEnvironmentBlock(userToken);

            bool ret = LaunchProcessAsUser(appCmdLine, userToken, envBlock, out processId);

            // Destroy the environment block if it has been created.
            if (envBlock != IntPtr.Zero)
            {
                DestroyEnvironmentBlock(envBlock);
            }

            return ret;
        }

        // dangerous when Environment is System
        private static IntPtr GetEnvironmentBlock(IntPtr token)
        {
            IntPtr envBlock = IntPtr.Zero;
            bool result = CreateEnvironmentBlock(ref envBlock, token, false);
            if (!result)
            {
                string.Format("CreateEnvironmentBlock Error: {0}", Marshal.GetLastWin32Error());
            }
            return envBlock;
        }

        private static bool LaunchProcessAsUser(string cmdLine, IntPtr token, IntPtr envBlock, out int processId)
        {
            processId = -1;

            ProcessInformation pi;
            SecurityAttributes sa = new SecurityAttributes();
            SecurityAttributes tsa = new SecurityAttributes();
            sa.nLength  = (uint) Marshal.SizeOf(sa);
            tsa.nLength = (uint) Marshal.SizeOf(tsa);

            StartupInfo si  = new StartupInfo();
            si.cb           = (uint) Marshal.SizeOf(si);
            si.lpDesktop    = @"WinSta0\Default";
            si.dwFlags      = StartForceOnFeedback | StartUseShowWindow;
            si.wShowWindow  = SwShow;

            bool result = CreateProcessAsUser(
                token,
                null, 
                cmdLine,
                ref sa,
                ref tsa,
                false,
                CreateUnicodeEnvironment,
                envBlock,
                null, 
                ref si,
                out pi);

            // If the function succeeds, close the handles.
            if (result)
            {
                processId = (int)pi.dwProcessId;
                CloseHandle(pi.hProcess);
                CloseHandle(pi.hThread);
            }
            else
            {
                int error = Marshal.GetLastWin32Error();
                string.Format("CreateProcessAsUser Error: {0}", error);
            }

            return result;
        }
    }
}
