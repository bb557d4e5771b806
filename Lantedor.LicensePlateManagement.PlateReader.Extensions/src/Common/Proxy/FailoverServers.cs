/*
 * Hands out server addresses in round-robin order, starting from the main address given to the
 * constructor. GetNextServer and SetFailoverServers both lock on the server list, so replacing the
 * list and advancing the index never interleave. After a replacement the rotation restarts at the
 * first entry.
 */
using System;
using System.Collections.Generic;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.Common.Proxy
{
    internal class FailoverServers
    {
        private readonly string m_mainIpAddress;
        private readonly List<string> m_servers = new List<string>();
        private int m_nextServerIndex;

        public FailoverServers(string ipAddress)
        {
            if (string.IsNullOrEmpty(ipAddress))
            {
                throw new ArgumentException("ipAddress");
            }

            m_mainIpAddress = ipAddress.ToUpperInvariant();
            m_servers.Add(ipAddress);
        }

        public string GetNextServer()
        {
            lock (m_servers)
            {
                try
                {
                    return m_servers.Count > m_nextServerIndex ? m_servers[m_nextServerIndex] : null;
                }
                finally
                {
                    // Runs after the return value has been read, so each call yields the current
                    // entry and then advances, wrapping to 0; with [A, B], successive calls give
                    // A, B, A.
                    m_nextServerIndex++;
                    if (m_nextServerIndex >= m_servers.Count)
                    {
                        m_nextServerIndex = 0;
                    }
                }
            }
        }

        public void SetFailoverServers(IEnumerable<string> servers)
        {
            lock (m_servers)
            {
                m_servers.Clear();
                if (servers != null)
                {
                    foreach (var server in servers)
                    {
                        if (!string.IsNullOrEmpty(server))
                        {
                            m_servers.Add(server.ToUpperInvariant());
                        }
                    }
                }

                // Keeps the main address in the rotation. If the supplied list already holds it,
                // it keeps its place; otherwise it goes first.
                if (!m_servers.Contains(m_mainIpAddress))
                {
                    m_servers.Insert(0, m_mainIpAddress);
                }

                m_nextServerIndex = 0;
            }
        }
    }
}
