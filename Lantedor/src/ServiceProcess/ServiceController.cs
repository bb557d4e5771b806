/*
 * Controls a local Windows service. ServiceAccountChange describes the logon account to apply.
 * ChangeAccount turns it into a WMI Win32_Service.Change call, first test-logging-on a user
 * account through the Win32 LogonUser function. Start and Stop wait out any opposite transition
 * already in progress, then block until the service is Running or Stopped. Exists looks up
 * installed services by exact service name.
 */
using System;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace Lantedor.ServiceProcess
{
    /// <summary>
    /// Identifies the account to be used by a service.
    /// </summary>
    public class ServiceAccountChange
    {
        /// <summary>
        /// Gets the account type of this change
        /// </summary>
        public ServiceAccount Account
        {
            get { return m_accountType; }
            set { m_accountType = value; }
        }

        /// <summary>
        /// Gets the password tp use with this change
        /// </summary>
        /// <remarks>
        /// This property value is only meaningful when the <see cref="Account"/> property value is User, otherwise it is set to an empty string.
        /// </remarks>
        public string Password
        {
            get { return m_password; }
            set { m_password = value; }

        }
        /// <summary>
        /// Defaults to LocalSystem with empty credentials; the constructor always overwrites all
        /// three fields.
        /// </summary>
        private ServiceAccount m_accountType = ServiceAccount.LocalSystem;

        /// <summary>
        /// Gets the user name to sue with this change
        /// </summary>
        /// <remarks>
        /// This property value is only meaningful when the <see cref="Account"/> property value is User, otherwise it is set to an empty string.
        /// </remarks>
        public string Username
        {
            get { return m_username; }
            set { m_username = value; }
        }

        private string m_username = string.Empty;
        private string m_password = string.Empty;

        /// <summary>
        /// Creates a new instance of the <see cref="ServiceAccountChange"/> class.
        /// </summary>
        public ServiceAccountChange(ServiceAccount account, string username, string password)
        {
            // Stored as given without checks; ChangeAccount reads the username and password only
            // for User accounts.
            m_accountType = account;
            m_username = username;
            m_password = password;
        }

        /// <summary>
        /// Creates a new instance of the <see cref="ServiceAccountChange"/> class describing a change to the local system.
        /// </summary>
        public static ServiceAccountChange ToLocalSystem()
        {
            // Credentials are empty because ChangeAccount ignores them for LocalSystem.
            return new ServiceAccountChange(ServiceAccount.LocalSystem, string.Empty, string.Empty);
        }

        /// <summary>
        /// Creates a new instance of the <see cref="ServiceAccountChange"/> class describing a change to the specified
        /// authdentication credentials.
        /// </summary>
        /// <param name="username">The user identity to use when changing the service account.</param>
        /// <param name="password">The user password to the account.</param>
        public static ServiceAccountChange ToUser(string username, string password)
        {
            // ChangeAccount checks these credentials with a service logon before applying them.
            return new ServiceAccountChange(ServiceAccount.User, username, password);
        }
    }

    /// <summary>
    /// Start and Stop here hide the base methods rather than override them, so a call through a
    /// System.ServiceProcess.ServiceController reference gets the base, non-waiting behaviour.
    /// </summary>
    public class ServiceController : System.ServiceProcess.ServiceController
    {
        /// <summary>
        /// Used only by ValidateCredentials; a returned token must be released with CloseHandle.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool LogonUser(string principal,
                                             string authority,
                                             string password,
                                             LogonTypes logonType,
                                             LogonProviders logonProvider,
                                             out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        public ServiceController(string serviceName) : base(serviceName)
        {

        }

        /// <summary>
        /// Changes the account of the service to the one specified in the <paramref name="accountChange"/>.
        /// </summary>
        /// <param name="accountChange">The new account to use</param>
        /// <returns><c>true</c> if the account was changed; otherwise, <c>false</c>.</returns>
        public bool ChangeAccount(ServiceAccountChange accountChange)
        {
            // WMI object path keyed by service name; backslashes and single quotes are escaped so
            // the name stays inside the quoted key, for example a'b becomes
            // Win32_Service.Name='a\'b'.
            string objPath = string.Format("Win32_Service.Name='{0}'", ServiceName.Replace("\\", "\\\\").Replace("'", "\\'"));
            using (ManagementObject service = new ManagementObject(new ManagementPath(objPath)))
            {
                // Only StartName and StartPassword are filled in below; the other Change
                // parameters stay unset.
                ManagementBaseObject parameters = service.GetMethodParameters("Change");
                string account = string.Empty;
                string password = string.Empty;
                switch (accountChange.Account)
                {
                    case ServiceAccount.LocalSystem:
                        account = "LocalSystem";
                        password = "";
                        break;
                    case ServiceAccount.User:
                        account = accountChange.Username;
                        password = accountChange.Password;

                        // User credentials are test-logged-on first, and a failure returns false
                        // without invoking Change.
                        if (!ValidateCredentials(account, password))
                        {
                            return false;
                        }
                        break;
                    case ServiceAccount.NetworkService:
                        // Fixed built-in account name with an empty password, as for LocalSystem.
                        account = @"NT AUTHORITY\NetworkService";
                        password = "";
                        break;
                    default:
                        // Any other account type, such as LocalService, is rejected.
                        throw new NotSupportedException("The account type " + accountChange.Account + " is not supported.");
                }

                parameters["StartName"] = account;
                parameters["StartPassword"] = password;

                ManagementBaseObject results = service.InvokeMethod("Change", parameters, null);
                // A ReturnValue of 0 means success; any non-zero code is reported only as false.
                int returnValue = Convert.ToInt32(results.Properties["ReturnValue"].Value);
                return (returnValue == 0);
            }
        }

        /// <summary>
        /// Starts and / or waits for the service to be started.
        /// </summary>
        public void Start()
        {
            // Plan by current status: Stopped starts and waits for Running; StartPending only
            // waits; StopPending waits for Stopped, starts, then waits; Running does nothing;
            // paused or continuing states throw. Status is cached by the base class until a
            // refresh, and WaitForStatus refreshes it.
            bool requireStart = false;
            bool requireWait = false;
            bool waitFirst = false;
            bool unknown = false;

            // switch on the current service status
            switch (this.Status)
            {
                case ServiceControllerStatus.Stopped:
                    requireStart = true;
                    waitFirst = true;
                    break;
                case ServiceControllerStatus.StartPending:
                    waitFirst = true;
                    break;
                case ServiceControllerStatus.StopPending:
                    requireStart = true;
                    requireWait = true;
                    waitFirst = true;
                    break;
                case ServiceControllerStatus.Running:
                    break;
                default:
                    unknown = true;
                    break;
            }

            // perform wait
            if (requireWait)
            {
                // Lets a stop in progress finish, so the start is issued against a stopped
                // service.
                WaitForStatus(ServiceControllerStatus.Stopped);
            }

            // perform start
            if (requireStart)
            {
                base.Start();
                waitFirst = true;
            }

            // perform wait
            if (waitFirst)
            {
                // WaitForStatus without a timeout blocks until Running is reached, so this call
                // returns only once the service is up.
                WaitForStatus(ServiceControllerStatus.Running);
            }

            // unknown status
            if (unknown)
            {
                // Checked last, but for unknown states no other flag is set, so nothing else runs
                // before the exception.
                throw new NotSupportedException("The service " + ServiceName + " is in an unsupported state.");
            }
        }

        /// <summary>
        /// Stops and/or waits for the service to be stopped.
        /// </summary>
        public void Stop()
        {
            // Mirror of Start: Running stops and waits for Stopped; StopPending only waits;
            // StartPending waits for Running, stops, then waits; Stopped does nothing; other
            // states throw.
            bool requireStop = false;
            bool requireWait = false;
            bool waitFirst = false;
            bool unknown = false;

            // switch on the current service status
            switch (this.Status)
            {
                case ServiceControllerStatus.Running:
                    requireStop = true;
                    waitFirst = true;
                    break;
                case ServiceControllerStatus.StopPending:
                    waitFirst = true;
                    break;
                case ServiceControllerStatus.StartPending:
                    requireStop = true;
                    waitFirst = true;
                    requireWait = true;
                    break;
                case ServiceControllerStatus.Stopped:
                    break;
                default:
                    unknown = true;
                    break;
            }

            // perform wait
            if (requireWait)
            {
                // Lets a start in progress complete, so the stop is sent to a running service.
                WaitForStatus(ServiceControllerStatus.Running);
            }

            // perform stop
            if (requireStop)
            {
                // The base Stop also stops services that depend on this one.
                base.Stop();
                waitFirst = true;
            }

            // perform wait
            if (waitFirst)
            {
                // Blocks without a timeout until the service reports Stopped.
                WaitForStatus(ServiceControllerStatus.Stopped);
            }

            // unknown status
            if (unknown)
            {
                throw new NotSupportedException("The service " + ServiceName + " is in an unsupported state.");
            }
        }

        /// <summary>
        /// Determines whether the specified sevice exists.
        /// </summary>
        /// <param name="machineName">Name of the machine.</param>
        /// <param name="serviceName">Name of the service.</param>
        /// <returns>
        /// 	<c>true</c> if the service exists; otherwise, <c>false</c>.
        /// </returns>
        public static bool Exists(string machineName, string serviceName)
        {
            // Compares ServiceName with case-sensitive equality, so display names and differently
            // cased names do not match; it returns true if any service matches.
            bool exists = false;

            // get all services on the machine
            System.ServiceProcess.ServiceController[] svcs = System.ServiceProcess.ServiceController.GetServices(machineName);

            // check if the service exists
            foreach (System.ServiceProcess.ServiceController sc in svcs)
            {
                if (sc.ServiceName == serviceName)
                {
                    exists = true;
                }
            }

            // return result
            return exists;
        }

        /// <summary>
        /// Determines whether the specified service exists on the local machine.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <returns>
        /// 	<c>true</c> if the service exists; otherwise, <c>false</c>.
        /// </returns>
        public static bool Exists(string serviceName)
        {
            // Looks only on the local machine, by its NetBIOS name.
            return Exists(System.Environment.MachineName, serviceName);
        }

        /// <summary>
        /// Logon provider for LogonUser; only Default is used.
        /// </summary>
        private enum LogonProviders : uint
        {
            Default = 0,
            WinNT35 = 0x00000001,
            WinNT40 = 0x00000002,
            WinNT50 = 0x00000003
        }

        /// <summary>
        /// Logon type for LogonUser; only Service is used, so validation also requires the account
        /// to hold the right to log on as a service.
        /// </summary>
        private enum LogonTypes : uint
        {
            Interactive = 2,
            Network = 3,
            Batch = 4,
            Service = 5,
            NetworkCleartext = 8,
            NewCredentials = 9
        }

        private bool ValidateCredentials(string username, string password)
        {
            IntPtr token;
            string authority = Dns.GetHostName();

            if (username.Contains(@"\"))
            {
                authority = username.Substring(0, username.IndexOf(@"\"));
                username = username.Substring(username.IndexOf(@"\") + 1);
            }
            else if (username.Contains("@"))
            {
                authority = username.Substring(username.IndexOf("@") + 1);
                username = username.Substring(0, username.IndexOf("@"));
            }

            // Success depends on both the password and the service logon right; the token is only
            // evidence of success and is closed at once.
            bool valid = LogonUser(username, authority, password, LogonTypes.Service, LogonProviders.Default, out token);
            if (valid && token != IntPtr.Zero)
            {
                CloseHandle(token);
            }
            return valid;
        }
    }
}
