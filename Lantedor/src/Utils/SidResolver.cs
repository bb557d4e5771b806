/*
 * Resolves Windows account names to SecurityIdentifier objects through the LookupAccountName and
 * ConvertSidToStringSid APIs. The static constructor runs once, on first use of the class. It
 * looks up the machine's own account-domain SID and derives the Administrator SID from it. If the
 * lookup fails, it stores the Win32 error instead, and every later read of either property throws.
 * GetSid and the two-argument TryGetSid both end in the three-argument TryGetSid, which logs its
 * progress through the shared logger.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Lantedor.Diagnostics.Logging;
using Lantedor.Interop.PInvoke;

namespace Lantedor.Utils
{
    /// <summary>
    /// This class retrieves the Security Identifier (Sid) for a given account name.
    /// 
    /// Retrieval triggers a remote procedure call to the domain controller to retrieve the domain sid.
    /// Consider using the static properties to avoid unnecessary lag.
    /// </summary>
    /// /* A Sid is a unique identifier for a user or group. It is composed as such :
    /// S-1-5-21-[domain specific 3 numbers]-[Rid]
    /// The last component identifies the account, for example : 
    /// 500 = Administrator
    /// 501 = Guest
    /// Source: http://support.microsoft.com/kb/243330 */
    public static class SidResolver
    {
        /// <summary>
        /// Win32 codes tested after LookupAccountName: success, ERROR_INSUFFICIENT_BUFFER and
        /// ERROR_INVALID_FLAGS.
        /// </summary>
        private const int NoError = 0;
        private const int ErrorInsufficientBuffer = 122;
        private const int ErrorInvalidFlags = 1004;

        private static readonly SecurityIdentifier s_domainSid;
        private static readonly SecurityIdentifier s_administratorSid;
        /// <summary>
        /// Set only when the domain lookup fails, in which case both SID fields stay null.
        /// </summary>
        private static readonly Win32Exception SidException;

        public static string AdministratorSid
        {
            get
            {
                // A failed static lookup is never retried; the same stored error is wrapped again
                // on each access.
                if (SidException != null)
                {
                    throw new System.InvalidOperationException(
                        string.Format("Something previously happened when trying to get the {0}. Check the inner exception.", "AdministratorSid"),
                        SidException);
                }

                return s_administratorSid.Value;
            }
        }
        
        public static string DomainSid
        {
            get
            {
                if (SidException != null)
                {
                    throw new System.InvalidOperationException(
                        string.Format("Something previously happened when trying to get the {0}. Check the inner exception.", "DomainSid"),
                        SidException);
                }

                return s_domainSid.Value;
            }
        }

        /// <summary>
        /// We retrieve our static sids here.
        /// </summary>
        static SidResolver()
        {
            int error;

            // Any failure here leaves s_administratorSid null, and the properties guard against
            // that through SidException.
            if (!TryGetDomainSid(out s_domainSid, out error))
            {
                SidException = new Win32Exception(error);
                
                return;
            }

            // Combines the account-domain SID with the well-known Administrator relative
            // identifier.
            s_administratorSid = new SecurityIdentifier(WellKnownSidType.AccountAdministratorSid, s_domainSid);
        }

        public static SecurityIdentifier GetSid(string accountName)
        {
            int error;
            SecurityIdentifier sid;

            if (TryGetSid(accountName, out sid, out error))
            {
                return sid;
            }

            // Win32Exception(int) turns the code into the matching system message.
            throw new Win32Exception(error);
        }

        /// <summary>
        /// This is the core method. It returns a sid for a given account name by using the Win32 LookupAccountName API.
        /// </summary>
        /// <param name="accountName">The account name to look up. For example "Administrator"</param>
        /// <param name="sid">The resolved sid if the method returned true. Null otherwise.</param>
        /// <param name="errorCode">The error returned by the LookupAccountName Win32 method if the method returned false.</param>
        /// <returns>True if the sid was successfully resolved. False otherwise.</returns>
        /// <remarks>Consider using the static properties of this class to look up user sids to avoid unnecessary lag.</remarks>
        public static bool TryGetSid(string accountName, out SecurityIdentifier sid)
        {
            int errorCode;
            return TryGetSid(accountName, out sid, out errorCode);
        }

        public static bool TryGetSid(string accountName, out SecurityIdentifier sid, out int errorCode)
        {
            ILogger logger = GlobalLogManager.GetClassLogger(typeof(SidResolver));
            logger.Debug?.Trace("Getting SID for account " + accountName);
                    
            byte[] sidBuffer = null;
            // The first call passes a null buffer and a zero size to learn the required SID size.
            // The API writes the needed sizes back through the ref parameters.
            uint bufferSize = 0;
            var domainNameBuffer = new StringBuilder();
            // A new StringBuilder starts with capacity 16, so a longer domain name also makes the
            // first call fail and report the needed length.
            uint referencedDomainBufferSize = (uint) domainNameBuffer.Capacity;
            errorCode = NoError; //Success
            SidNameUse sidUser;
            if (!WindowsAPI.LookupAccountName(null, accountName, sidBuffer, ref bufferSize, domainNameBuffer, ref referencedDomainBufferSize, out sidUser))
            {
                errorCode = Marshal.GetLastWin32Error();

                //Can possibly give ERROR_INSUFFERENT_BUFFER, ERROR_INVALID_FLAGS or ERROR_SUCCESS upon exit
                //If ERROR_INSUFFICIENT_BUFFER or ERROR_INVALID_FLAGS, allocate a new buffer and try again. Otherwise it probably is a severe network issue.
                if (errorCode == ErrorInsufficientBuffer || errorCode == ErrorInvalidFlags)
                {
                    // Both buffers are resized to what the first call reported, and the lookup is
                    // retried once.
                    sidBuffer = new byte[bufferSize];
                    domainNameBuffer.EnsureCapacity((int) referencedDomainBufferSize);
                    // Reset so that a successful second call leaves the code at NoError.
                    errorCode = NoError;

                    if (!WindowsAPI.LookupAccountName(null, accountName, sidBuffer, ref bufferSize, domainNameBuffer, ref referencedDomainBufferSize, out sidUser))
                    {
                        errorCode = Marshal.GetLastWin32Error();
                    }
                }
            }

            // Any other error from the first call skips the retry and fails here.
            if (errorCode != NoError)
            {
                logger.Fatal?.Trace($"Unable to retrieve sid for account name (Environment.MachineName) {accountName}. Windows API Error : {errorCode}");
                sid = null;
                return false;
            }

            logger.Debug?.Trace($"Sid retrieval successful for {accountName}.");

            IntPtr pSidString;
            //Convert the sid to an actual readable string. Sid procedures in Win32 require the sid to resolve to an internal structure so we have to do that conversion.
            if (!WindowsAPI.ConvertSidToStringSid(sidBuffer, out pSidString))
            {
                errorCode = Marshal.GetLastWin32Error();
                logger.Fatal?.Trace($"Could not convert sid to string. Error code : {errorCode}");
                sid = null;
                return false;
            }

            //Converts the pointer to a String content.
            string sidString = Marshal.PtrToStringAuto(pSidString);
            
            //Must free pSidString upon exit to avoid a memory leak.
            WindowsAPI.LocalFree(pSidString);

            // The string form is parsed back into a managed SecurityIdentifier.
            sid = new SecurityIdentifier(sidString);
            errorCode = NoError; //Success

            return true;
        }

        /// <summary>
        /// Retrieves the domain sid. First tries with the machine name if it fails it tries with the host name.
        /// </summary>
        /// <param name="sid">The resolved domain sid if the method returned true and null otherwise.</param>
        /// <param name="errorCode">The WindowsAPI error code if the method returned false.</param>
        /// <returns>True if the sid was found, false otherwise.</returns>
        private static bool TryGetDomainSid(out SecurityIdentifier sid, out int errorCode)
        {
            string hostname = System.Environment.MachineName;

            // Looking up the computer name as an account returns the SID of the local account
            // domain, which is why it serves as the domain SID.
            if (TryGetSid(hostname, out sid, out errorCode))
            {
                return true;
            }

            ILogger logger = GlobalLogManager.GetClassLogger(typeof(SidResolver));
            logger.Debug?.Trace("Fail to get Sid for the machineName. Fallbacking to the hostName.");

            // The fallback uses the DNS host name, which can differ from the NetBIOS name in
            // Environment.MachineName, for example when the host name is longer than 15
            // characters.
            hostname = IPGlobalProperties.GetIPGlobalProperties().HostName;

            // The reported error code comes from this second attempt only.
            return TryGetSid(hostname, out sid, out errorCode);
        }
    }
}
