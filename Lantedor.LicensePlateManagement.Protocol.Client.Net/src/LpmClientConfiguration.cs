/*
 * Holds the settings a client unit uses to reach LPM servers: the first parseable server URI, a
 * pre-shared key, the unit id, the serial number, a list of LpmServer entries and the accepted
 * certificate thumbprints. The constructor validates its inputs, picks the primary URI, then
 * builds the server list and the thumbprint set. ApplyUpdatedServersInformation later rebuilds
 * both and reports whether the server list changed. ServerCertificateValidationCallback checks a
 * presented certificate against whichever thumbprint set the latest update installed. UpdateUnitId
 * replaces the unit id after a connect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

using Lantedor.LicensePlateManagement.Protocol.Client.Logger;
using Lantedor.LicensePlateManagement.Protocol.Client.Logger.Interfaces;
using Lantedor.LicensePlateManagement.Protocol.Common.Models;
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;

using ServerCertValidationCallback = System.Net.Security.RemoteCertificateValidationCallback;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net
{
    /// <summary>
    /// Contains Server Information to Connect to LPM.
    /// </summary>
    public sealed class LpmClientConfiguration
    {
        private readonly ILogger m_logger;

        /// <summary>
        /// Set once, from the first entry whose URI parses; later server updates leave it
        /// unchanged.
        /// </summary>
        public Uri SecurityCenterUri { get; }

        /// It's not supposed to be set from outside. It's not an init property though :(
        public List<ServerInformation> ServersInformation { get; private set; }

        public string PreSharedKey { get; }

        /// <summary>
        /// Filled from every entry's thumbprint, including entries whose URI failed to parse and so
        /// have no LpmServer; replaced with a new set on each update.
        /// </summary>
        public HashSet<string> ServerCertificateThumbprints { get; private set; }

        public Guid UnitId { get; private set; }

        public string SerialNumber { get; }

        /// <summary>
        /// One list object that is cleared and refilled in place on each update, so anyone holding
        /// this instance sees the new servers.
        /// </summary>
        public LpmServers LpmServers { get; } = new LpmServers();

        public LpmClientConfiguration(List<ServerInformation> serversInformation, string preSharedKey, Guid unitId, string serialNumber)
        {
            Guard.CheckForNullOrEmptyEnumerable(serversInformation, nameof(serversInformation));
            Guard.CheckForEmptyString(preSharedKey, nameof(preSharedKey));
            Guard.CheckForEmptyGuid(unitId, nameof(unitId));
            Guard.CheckForEmptyString(serialNumber, nameof(serialNumber));

            // Created before TryGetServerUri runs because that method logs each URI that fails to
            // parse.
            m_logger = LoggerFactory.CreateLogger(this, unitId);
            // If no entry parses, the error is logged and the constructor throws before any
            // property is assigned.
            if (!TryGetServerUri(serversInformation, out Uri serverUri))
            {
                var message = $"There were no valid URIs provided in the list of {nameof(ServerInformation)}.";
                m_logger.TraceEvent(LoggerEvent.Error, message);
                throw new ArgumentException(message);
            }

            SecurityCenterUri = serverUri;
            PreSharedKey = preSharedKey;
            UnitId = unitId;
            SerialNumber = serialNumber;

            // Rebuilds LpmServers without change detection; the thumbprint set is built on the
            // next lines because that helper does not touch it.
            ApplyUpdatedServersInformationFromPortal(serversInformation);
            IEnumerable<string> serverCertificateThumbprints = serversInformation.Select(server => server.CertificateThumbprint);
            ServerCertificateThumbprints = new HashSet<string>(serverCertificateThumbprints);
        }



        public bool ServerCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            string certThumbprint;
            // Wrapped in X509Certificate2 only to read Thumbprint; the wrapper is disposed as soon
            // as the value is read.
            using (X509Certificate2 cert = new X509Certificate2(certificate))
            {
                certThumbprint = cert.Thumbprint;
            }

            // Case-insensitive, so a configured thumbprint in lower case still matches the
            // upper-case hex that Thumbprint returns. The result depends only on this match; chain
            // and sslPolicyErrors are not read.
            bool thumbprintFoundInConfig = ServerCertificateThumbprints.Contains(certThumbprint, StringComparer.OrdinalIgnoreCase);

            if(!thumbprintFoundInConfig)
            {
                // Logs the whole configured set so a failed match shows which thumbprints were
                // expected.
                string expectedThumbprints = string.Join(", ", ServerCertificateThumbprints);
                m_logger.TraceEvent(LoggerEvent.Error, $"Thumbprint {certThumbprint} not found. Expecting: {expectedThumbprints}");
            }

            return thumbprintFoundInConfig;
        }

        /// <summary>
        /// Applies the updated servers information.
        /// </summary>
        /// <param name="serversInformation">The servers information.</param>
        public bool ApplyUpdatedServersInformation(List<ServerInformation> serversInformation)
        {
            // Null or empty lists are rejected before any state changes, so a failed call keeps
            // the previous configuration.
            Guard.CheckForNullOrEmptyEnumerable(serversInformation, nameof(serversInformation));

            ServersInformation = serversInformation;

            // The snapshot is taken before Clear because Clear empties the same list the
            // comparison needs afterwards.
            var oldLpmServers = new List<LpmServer>(LpmServers.Servers);
            LpmServers.Servers.Clear();

            foreach (var serverInformation in serversInformation)
            {
                AddLpmServer(serverInformation.Uri, serverInformation.CertificateThumbprint);
            }

            IEnumerable<string> serverCertificateThumbprints = serversInformation.Select(server => server.CertificateThumbprint);
            // Rebuilt on every call, even when the server list turns out unchanged.
            ServerCertificateThumbprints = new HashSet<string>(serverCertificateThumbprints);

            return ServersInformationHasChanged(oldLpmServers, LpmServers.Servers);
        }


        /// <summary>
        /// Updates the unit id when the connect operation returns a new value for it.
        /// This happens when the unit was identified by its serial number and still had no unit id from LPM.
        /// </summary>
        /// <param name="newUnitId">New unit id that will replace the old one</param>
        /// <param name="oldUnitId">The old unit id</param>
        public void UpdateUnitId(Guid newUnitId, Guid oldUnitId)
        {
            Guard.CheckForEmptyGuid(newUnitId, nameof(newUnitId));
            // oldUnitId is only validated and logged; it is not compared with the current UnitId.
            Guard.CheckForEmptyGuid(oldUnitId, nameof(oldUnitId));

            m_logger.TraceEvent(LoggerEvent.Debug, $"Unit id has changed from {oldUnitId} to {newUnitId}");
            UnitId = newUnitId;
        }


        private void ApplyUpdatedServersInformationFromPortal(List<ServerInformation> serversInformation)
        {
            Guard.CheckForNullOrEmptyEnumerable(serversInformation, nameof(serversInformation));

            ServersInformation = serversInformation;

            // Unlike the public update, no snapshot is kept here, so no change is reported.
            LpmServers.Servers.Clear();

            foreach (var serverInformation in serversInformation)
            {
                AddLpmServer(serverInformation.Uri, serverInformation.CertificateThumbprint);
            }
        }


        private void AddLpmServer(string uriInformation, string certificateThumbprint)
        {
            // Unparseable entries are logged and skipped, so LpmServers can hold fewer entries
            // than ServersInformation.
            if (Uri.TryCreate(uriInformation, UriKind.RelativeOrAbsolute, out Uri parsedUri))
            {
                var newServerAdded = new LpmServer(parsedUri, certificateThumbprint);
                LpmServers.Servers.Add(newServerAdded);
            }
            else
            {
                m_logger.TraceEvent(LoggerEvent.Error, $"Failed to parse the provided URI {uriInformation}. " +
                                                     $"This server will not be added to the list of {nameof(LpmServer)}.");
            }
        }

        private static bool ServersInformationHasChanged(IReadOnlyCollection<LpmServer> oldServers, IReadOnlyList<LpmServer> newServers)
        {
            // True when the counts differ or any position holds a different server by the !=
            // operator; the count check runs first, so newServers[i] is only indexed when both
            // lists are the same length. Example: old [A, B] and new [A, C] have equal counts, but
            // index 1 differs, so the result is true; the same servers in swapped order also count
            // as changed.
            return oldServers.Count != newServers.Count || oldServers.Where((oldServer, i) => oldServer != newServers[i]).Any();
        }


        /// <summary>
        /// Tries to get the first valid Uri.
        /// </summary>
        /// <param name="serversInformation">The connection information.</param>
        /// <param name="serverUri">The server URI.</param>
        private bool TryGetServerUri(IEnumerable<ServerInformation> serversInformation, out Uri serverUri)
        {
            // Returns the first entry whose URI parses and logs each failure before it, so list
            // order decides which server becomes SecurityCenterUri.
            foreach (ServerInformation connectionInformation in serversInformation)
            {
                if (!Uri.TryCreate(connectionInformation.Uri, UriKind.RelativeOrAbsolute, out Uri parsedUri))
                {
                    m_logger.TraceEvent(LoggerEvent.Error, $"Failed to parse the provided URI {connectionInformation.Uri}.");
                    continue;
                }

                serverUri = parsedUri;
                return true;
            }

            serverUri = null;
            return false;
        }
    }
}
