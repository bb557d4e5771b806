/*
 * Sends log entries to a syslog server as RFC 5424 messages through a sender made by an injected
 * factory. Configure parses the endpoint and protocol, Connect asks the factory for a sender, and
 * Send formats one entry and writes it. Send throws unless Connect has produced a sender. The
 * sender is shared state guarded by m_senderSyncRoot, and Configure and Dispose release it.
 */
using System;
using System.Net.NetworkInformation;
using System.ServiceModel;
using SyslogNet.Client;
using SyslogNet.Client.Serialization;
using SyslogNet.Client.Transport;

namespace Lantedor.LicensePlateManagement.Logger
{
    public class SyslogClient : IDisposable
    {
        #region Constants
        private const Facility Facility = SyslogNet.Client.Facility.UserLevelMessages;
        #endregion // Constants

        #region Private members
        private readonly string m_fqdn;
        private readonly object m_senderSyncRoot;
        private readonly ISyslogMessageSerializer m_serializer;
        private readonly ISyslogMessageSenderFactory m_syslogMessageSenderFactory;
        private bool m_disposed;
        private DateTime m_lastConnectionTimestamp;
        private string m_networkProtocol;
        private int m_port;
        private ISyslogMessageSender m_sender;
        private string m_server;
        #endregion // Private members

        #region Public properties
        public bool IsConfigured
        {
            get
            {
                // False after a failed Configure, because that leaves the server empty and the
                // port 0.
                return !string.IsNullOrEmpty(m_server)
                    && m_port != default(int)
                    && !string.IsNullOrEmpty(m_networkProtocol);
            }
        }

        public bool IsConnected
        {
            get
            {
                // Shows only that a sender object exists, not that the server is reachable.
                return m_sender != null;
            }
        }
        #endregion // Public properties

        /// <summary>
        /// Default constructor.
        /// </summary>
        public SyslogClient(ISyslogMessageSenderFactory syslogMessageSenderFactory)
        {
            m_syslogMessageSenderFactory = syslogMessageSenderFactory;
            m_senderSyncRoot = new object();
            m_fqdn = GetFqdn();
            m_serializer = new SyslogRfc5424MessageSerializer();
            // MinValue lets the first Connect pass its 30-second wait.
            m_lastConnectionTimestamp = DateTime.MinValue;
        }

        #region Public methods
        /// <summary>
        /// Release all syslog connections.
        /// </summary>
        public void Dispose()
        {
            // A second Dispose does nothing.
            if (m_disposed)
            {
                return;
            }

            Disconnect();
            m_disposed = true;
        }

        /// <summary>
        /// Configure syslog settings.
        /// </summary>
        /// <param name="config">the syslog configuration.</param>
        public void Configure(SyslogConfiguration config)
        {
            // Releasing the sender and clearing the settings first means a failed parse leaves the
            // client unconfigured, not holding old values.
            Disconnect();

            m_server = "";
            m_port = default(int);
            m_networkProtocol = "";
            m_lastConnectionTimestamp = DateTime.MinValue;

            try
            {
                var endpoint = IPendpointHelper.ParseIPEndPoint(config.Server);
                m_server = endpoint.Address.ToString();
                m_port = endpoint.Port;
            }
            catch (Exception)
            {
                // Leaves m_server empty, m_port 0 and m_networkProtocol empty, so IsConfigured is
                // false.
                return;
            }

            // For example "udp" becomes "UDP" before it reaches the factory.
            m_networkProtocol = config.NetworkProtocol.ToUpper();
        }

        /// <summary>
        /// Connect to syslog.
        /// </summary>
        public void Connect()
        {
            // Partially eliminate connection data race.
            if (DateTime.Now < m_lastConnectionTimestamp + TimeSpan.FromSeconds(30))
            {
                // A call within 30 seconds of the last attempt returns without connecting, even if
                // that attempt failed. For example, after an attempt at t, calls before t+30s do
                // nothing.
                return;
            }

            lock (m_senderSyncRoot)
            {
                // Disconnect takes the same lock again, which Monitor allows on the owning thread.
                Disconnect();

                try
                {
                    // The timestamp is set before the factory call, so a failed attempt also
                    // starts the 30-second wait.
                    m_lastConnectionTimestamp = DateTime.Now;
                    m_sender = m_syslogMessageSenderFactory.Get(m_server, m_port, m_networkProtocol);
                }
                catch (Exception ex)
                {
                    // The sender stays null after a failure, so IsConnected stays false.
                    throw new CommunicationException(string.Format("Error while connecting to syslog. {0}.", ex.Message));
                }
            }
        }

        /// <summary>
        /// Sends an entry to syslog.
        /// </summary>
        /// <param name="entry">the entry containing the message.</param>
        public void Send(LogEntry entry)
        {
            SyslogMessage message = CreateSyslogMessage(entry);

            lock (m_senderSyncRoot)
            {
                // The check is made under the lock, so a concurrent Disconnect cannot clear
                // m_sender between the check and the send.
                if (!IsConnected)
                {
                    throw new CommunicationException("Not connected to a syslog server");
                }

                m_sender.Send(message, m_serializer);
            }
        }
        #endregion // Public methods

        #region Private methods

        /// <summary>
        /// Creates a syslog message using RFC 5424 standard.
        /// </summary>
        /// <param name="entry">the entry to make a syslog message from.</param>
        SyslogMessage CreateSyslogMessage(LogEntry entry)
        {
            Severity orgSeverity;

            // Any level other than Error, Warning or Information is sent as Debug.
            switch (entry.Severity)
            {
                case SeverityLevels.Error:
                    orgSeverity = Severity.Error;
                    break;
                case SeverityLevels.Warning:
                    orgSeverity = Severity.Warning;
                    break;
                case SeverityLevels.Information:
                    orgSeverity = Severity.Informational;
                    break;
                default:
                    orgSeverity = Severity.Debug;
                    break;
            }

            // The host name is the machine's FQDN and the app name is the entry's source. The text
            // is the sanitized message, plus a space and the sanitized exception text when there
            // is any. For example "Save failed" and "Timeout" give "Save failed Timeout".
            return new SyslogMessage(entry.Timestamp,
                                     Facility,
                                     orgSeverity,
                                     m_fqdn,
                                     entry.Source,
                                     null, // msgid
                                     null, // procId
                                     SanitizeLog(entry.Message) + (string.IsNullOrEmpty(entry.ExceptionText) ? "" : " " + SanitizeLog(entry.ExceptionText)));
        }
        /// <summary>
        /// Disconnects the client from its server.
        /// </summary>
        private void Disconnect()
        {
            lock (m_senderSyncRoot)
            {
                // Returns at once when there is no sender, so Configure, Connect and Dispose can
                // all call this without checking.
                if (m_sender == null)
                {
                    return;
                }

                m_sender.Dispose();
                m_sender = null;
            }
        }
        /// <summary>
        /// Gets the hostname of the machine.
        /// </summary>
        /// <returns></returns>
        private string GetFqdn()
        {
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            // For example, host "srv1" in domain "corp.local" gives "srv1.corp.local". With no
            // domain, only the host name is used.
            if (!string.IsNullOrEmpty(ipGlobalProperties.DomainName))
            {
                return String.Format("{0}.{1}", ipGlobalProperties.HostName, ipGlobalProperties.DomainName);
            }
            return ipGlobalProperties.HostName;
        }

        /// <summary>
        /// Sanitizes string to remove carriage return and line feeds.
        /// </summary>
        private string SanitizeLog(string log)
        {
            // "\r\n" is replaced first, so a CRLF pair becomes one space rather than two.
            return log.Replace("\r\n", " ").Replace("\n", " ");
        }
        #endregion // Private Methods
    }
}
