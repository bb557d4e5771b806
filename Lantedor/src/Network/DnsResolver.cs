using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Lantedor.Diagnostics.Logging;
using Lantedor.Threading.Tasks;

namespace Lantedor.Network
{
    /// <summary>
    ///     DNS resolver class that offers optimize and simplify alternative to <see cref="System.Net.Dns" /> system.
    /// </summary>
    public class DnsResolver
    {
        #region CacheEntry

        private class CacheEntry
        {
            private static readonly TimeSpan ValidTimeToLive = TimeSpan.FromMinutes(15);
            private static readonly TimeSpan InvalidTimeToLive = TimeSpan.FromMinutes(3);
            private readonly bool m_isValid;
            private readonly DateTime m_creationTimestamp = DateTime.UtcNow;

            public bool CacheExpired
            {
                get
                {
                    TimeSpan ttl = m_isValid ? ValidTimeToLive : InvalidTimeToLive;
                    return DateTime.UtcNow - m_creationTimestamp > ttl;
                }
            }

            /// <summary>
            ///     Gets the hostname.
            /// </summary>
            public string HostName { get; private set; }

            private CacheEntry(IPHostEntry hostEntry)
            {
                m_isValid = true;
                HostName = hostEntry.HostName;
                int firstDotIndex = HostName.IndexOf('.');
                if (firstDotIndex != -1)
                {
                    HostName = HostName.Remove(firstDotIndex, HostName.Length - firstDotIndex);
                }
            }

            private CacheEntry(IPAddress address)
            {
                m_isValid = false;
                HostName = address.ToString();
            }

            public static CacheEntry CreateValid(IPHostEntry hostEntry)
            {
                return new CacheEntry(hostEntry);
            }

            public static CacheEntry CreateInvalid(IPAddress address)
            {
                return new CacheEntry(address);
            }
        }

        #endregion CacheEntry

        private static readonly ILogger Logger = GlobalLogManager.GetClassLogger(typeof(DnsResolver));
        private static readonly TimeSpan GetHostNameTimeout = TimeSpan.FromSeconds(1);
        private static readonly Dictionary<IPAddress, CacheEntry> s_cache = new Dictionary<IPAddress, CacheEntry>();

        /// <summary>
        ///     Gets or sets a value indicating whether hostname will be cached.
        /// </summary>
        public static bool EnableCache { get; set; } = true;

        /// <summary>
        ///     Gets or sets a value indicating whether DNS name resolution is enabled or not.
        ///     If not enabled, letters in input hostnameOrAddress won't be modified by this static class.
        /// </summary>
        public static bool EnableResolveIP { get; set; } = true;

        private DnsResolver()
        {
            EnableCache = true;
            EnableResolveIP = true;
        }

        /// <summary>
        ///     Attempts to determine the host name of the specified IP address.
        /// </summary>
        /// <param name="hostNameOrAddress">
        ///     Hostname or IP address. If it is not an IP address, it is returned as is.
        /// </param>
        /// <returns>
        ///     A string containing the host name, or the input when it cannot be resolved in time.
        ///     Names from the cache are returned as short NetBIOS names.
        /// </returns>
        public static string GetHostName(string hostNameOrAddress)
        {
            if (!EnableResolveIP)
            {
                return hostNameOrAddress;
            }

            string hostName;

            // If hostNameOrAddress is an IP address, convert it to a hostname : 192.168.1.1 to myhost
            IPAddress generatedIP;
            if (!IPAddress.TryParse(hostNameOrAddress, out generatedIP))
            {
                return hostNameOrAddress; // Nothing to do here, hostNameOrAddress is an hostname. 
            }

            // Don't use DNS for loopback address : 127.0.0.1
            if (IPAddress.IsLoopback(generatedIP))
            {
                Task<string> getHostNameTask = GetHostNameAsync("");
                if (getHostNameTask.Wait(GetHostNameTimeout))
                {
                    return getHostNameTask.Result;
                }
                return hostNameOrAddress;
            }

            if (!TryGetFromCache(generatedIP, out hostName))
            {
                try
                {
                    IAsyncResult asyncResult = Dns.BeginGetHostEntry(generatedIP, null, generatedIP);
                    if (asyncResult.AsyncWaitHandle.WaitOne(GetHostNameTimeout))
                    {
                        hostName = CompleteGetHostEntry(generatedIP, asyncResult);
                    }
                    else
                    {
                        RegisterGetHostEntryCallback(generatedIP, asyncResult);
                        hostName = hostNameOrAddress; // Failed to resolve DNS, use address instead of hostname.
                    }
                }
                catch (Exception ex)
                {
                    Logger.TraceWarning(ex, "Unexpected exception in GetHostName.");
                    hostName = hostNameOrAddress;
                }
            }

            return hostName;
        }

        private static bool TryGetFromCache(IPAddress address, out string hostName)
        {
            if (EnableCache)
            {
                lock (s_cache)
                {
                    CacheEntry result;
                    if (s_cache.TryGetValue(address, out result))
                    {
                        if (result.CacheExpired)
                        {
                            s_cache.Remove(address);
                        }
                        else
                        {
                            hostName = result.HostName;
                            return true;
                        }
                    }
                }
            }

            hostName = null;
            return false;
        }

        private static string CompleteGetHostEntry(IPAddress address, IAsyncResult asyncResult)
        {
            CacheEntry result;
            try
            {
                IPHostEntry hostEntry = Dns.EndGetHostEntry(asyncResult);
                result = CacheEntry.CreateValid(hostEntry);
            }
            catch (Exception ex)
            {
                Logger.TraceWarning(ex, "Failed to resolve dns hostname [{0}]", asyncResult.AsyncState);
                result = CacheEntry.CreateInvalid(address);
            }

            lock (s_cache)
            {
                s_cache[address] = result;
            }

            return result.HostName;
        }

        private static void RegisterGetHostEntryCallback(IPAddress address, IAsyncResult asyncResult)
        {
            ThreadPool.RegisterWaitForSingleObject(asyncResult.AsyncWaitHandle, (state, timedOut) =>
            {
                try
                {
                    if (!timedOut)
                    {
                        CompleteGetHostEntry(address, asyncResult);
                    }
                    else
                    {
                        Logger.TraceWarning("Dns resolve timed out.");
                        lock (s_cache)
                        {
                            s_cache[address] = CacheEntry.CreateInvalid(address);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.TraceWarning(ex, "Unexpected exception in RegisterGetHostEntryCallback.");
                }
            }, null, TimeSpan.FromMinutes(5), true);
        }

        /// <summary>
        ///     Attempts to determine the host name of the specified host.
        ///     If the specified host string is an IP address, it returns the host name from the reverse DNS lookup.
        ///     If the host string is null or empty, the name of the local host is determined.
        ///     If the DNS server does not return the host name, the provided string (host) is returned.
        /// </summary>
        /// <param name="host">
        ///     The host name or IP address to resolve to a host name.
        /// </param>
        /// <returns>
        ///     Returns a Task&lt;string&gt; containing the host name.
        /// </returns>
        public static Task<string> GetHostNameAsync(string host)
        {
            Stopwatch sw = Logger.IsPerformanceEnabled ? Stopwatch.StartNew() : null;

            IPAddress ip;

            if (!string.IsNullOrWhiteSpace(host) && IPAddress.TryParse(host, out ip))
            {
                return GetHostNameAsync(ip);
            }

            return Dns.GetHostEntryAsync(host ?? string.Empty).ContinueWithInline(
                (task, state) =>
                {
                    string objHost = (string) state;
                    string result = objHost;
                    if (task.Exception != null)
                    {
                        Logger.Info?.Trace(task.Exception, "Dns resolution failed for address '{0}'.", objHost);
                    }
                    if (task.Status == TaskStatus.RanToCompletion && !string.IsNullOrWhiteSpace(task.Result.HostName))
                    {
                        result = task.Result.HostName;
                    }

                    if (sw != null)
                    {
                        Logger.Performance?.Trace("GetHostNameAsync with host {0} took {1:g} Result={{{2}}} Success={3}",
                            objHost, sw.Elapsed, result, task.Status == TaskStatus.RanToCompletion);
                    }

                    return result;
                }, host);
        }

        /// <summary>
        ///     Determines the host name for the specified IP address.
        /// </summary>
        /// <param name="addr">The IP address to query for host name</param>
        /// <returns>
        ///     Returns a Task&lt;string&gt; containing the host name for the specified IP address.
        ///     If the host name is not found, the IP address is returned.
        /// </returns>
        public static Task<string> GetHostNameAsync(IPAddress addr)
        {
            Stopwatch sw = Logger.IsPerformanceEnabled ? Stopwatch.StartNew() : null;

            if (IPAddress.IsLoopback(addr))
            {
                return GetHostNameAsync("");
            }

            return Dns.GetHostEntryAsync(addr).ContinueWithInline(
                (task, state) =>
                {
                    var objAddr = (IPAddress)state;

                    if (task.Exception != null)
                    {
                        Logger.Info?.Trace(task.Exception, "Dns resolution failed for address '{0}'.", objAddr);
                    }

                    string result;
                    if (task.Status == TaskStatus.RanToCompletion && !string.IsNullOrWhiteSpace(task.Result.HostName))
                    {
                        result = task.Result.HostName;
                    }
                    else
                    {
                        result = objAddr.ToString();
                    }

                    if (sw != null)
                    {
                        Logger.Performance?.Trace("GetHostNameAsync with IP {0} took {1:g} Result={{{2}}} Success={3}",
                            objAddr, sw.Elapsed, result, task.Status == TaskStatus.RanToCompletion);
                    }

                    return result;
                }, addr);
        }
    }
}
