/*
 * Client for a logging service, reached over a WCF net.tcp channel for queries, configuration and
 * synchronous writes, and over UDP datagrams to the loopback address for ordinary log entries.
 * Most public calls first run CheckChannelState, which rebuilds the channel whenever it is missing
 * or no longer opened. After a rebuild it replays every source registration recorded in
 * SourcesToRegister. Two locks guard shared state: ChannelLifecycleSyncRoot covers creating and
 * disposing the proxy, and SourcesToRegisterSyncRoot covers the pending registrations; when both
 * are held, the channel lock is taken first. Almost every member swallows failures and returns a
 * fallback value, so a missing service never throws into the caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading.Tasks;
using Lantedor.LicensePlateManagement.Logger.Internals;
using Sharp.Hal.Emulator;

namespace Lantedor.LicensePlateManagement.Logger
{
    /// <summary>
    /// Contract for logging and log administration; LogClient's members return a fallback value
    /// instead of throwing when the service cannot be reached, except ConfigureLogger.
    /// </summary>
    public interface ILogClient
    {
        Collection<Source> Sources { get; }

        bool ConfigureLogger(SyslogConfiguration config);
        ulong DeleteAllRecords();
        string ExportToFile(SearchCriteria searchCriteria);
        long GetSpaceTaken();
        bool IsSourceActive(string source);
        void LogDebug(string source, string message, Exception exception = null);
        void LogEntry(LogEntry entry);
        void LogError(string source, string message, Exception exception = null);
        void LogInformation(string source, string message);
        void LogPerformance(string source, string message);
        void LogWarning(string source, string message, Exception exception = null);
        void RegisterSourceIfNecessary(string sourceName, bool isActive);
        Task<Collection<LogEntry>> SelectAsync(SearchCriteria searchCriteria);
        bool UnregisterSource(string sourceName);
        bool UpdateSource(string sourceName, TimeSpan activeTimeSpan);
    }

    public class LogClient : ILogClient
    {
        #region ILogClient members

        public Collection<Source> Sources
        {
            get
            {
                try
                {
                    this.CheckChannelState();
                    // An empty collection stands for both "no sources" and "service unreachable";
                    // any exception also ends up here.
                    return m_service != null ? m_service.GetSources() : new Collection<Source>();
                }
                catch (Exception)
                {
                    return new Collection<Source>();
                }
            }
        }
        #endregion

        /// <summary>
        /// Serializes creation, replacement and disposal of m_service and m_factory between callers
        /// and the Faulted handler.
        /// </summary>
        private readonly object ChannelLifecycleSyncRoot = new object();
        /// <summary>
        /// Source name mapped to the isActive flag of its first registration, kept so registrations
        /// can be replayed on every new channel.
        /// </summary>
        private readonly Dictionary<string, bool> SourcesToRegister = new Dictionary<string, bool>();
        private readonly object SourcesToRegisterSyncRoot = new object();
        /// <summary>
        /// Used only for sending, so no local port is bound explicitly.
        /// </summary>
        private readonly UdpClient UdpClient = new UdpClient();
        private readonly int m_udpPort;
        private readonly string m_endpointUri;
        private ILogger m_service;
        private ChannelFactory<ILogger> m_factory;
        private bool m_connected;

        public LogClient()
        {
            m_udpPort = Constants.UdpLoggerListeningPort;
            m_endpointUri = "net.tcp://localhost/CompactLogger";
            // Failures are swallowed inside CreateChannelToLogger, so the client can be built
            // while the service is down and connects later through CheckChannelState.
            this.CreateChannelToLogger();
        }

        public LogClient(string uri, int udpPort)
        {
            m_udpPort = udpPort;
            m_endpointUri = uri;
            this.CreateChannelToLogger();
        }

        /// <summary>
        /// Tears down the given object, the service proxy and the UDP sender together under the
        /// channel lock; after this the UDP path can no longer send.
        /// </summary>
        private void Dispose(ICommunicationObject communicationObject)
        {
            lock (this.ChannelLifecycleSyncRoot)
            {
                if (communicationObject != null)
                {
                    communicationObject.Abort();
                }
                this.DisposeServiceProxy();
                UdpClient.Close();
            }
        }

        /// <summary>
        /// Handles the proxy's Faulted event: it detaches itself and drops the proxy, so the next
        /// CheckChannelState sees a null service and builds a new channel.
        /// </summary>
        private void OnChannelFactoryFaulted(object sender, EventArgs e)
        {
            lock (this.ChannelLifecycleSyncRoot)
            {
                if (m_service == null)
                    return;

                ((IClientChannel)m_service).Faulted -= this.OnChannelFactoryFaulted;
                this.DisposeServiceProxy();
            }
        }

        #region Implementation of ILogClient

        public bool ConfigureLogger(SyslogConfiguration config)
        {
            // Unlike the other members, uses the current proxy without CheckChannelState, and
            // exceptions from the call reach the caller.
            return m_service != null && m_service.ConfigureLogger(config);
        }

        public ulong DeleteAllRecords()
        {
            try
            {
                this.CheckChannelState();
                return (ulong)(m_service == null ? 0 : m_service.DeleteAllRecords());
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// The file path is built on the client, and the service is asked to write the export
        /// there; the path is returned only when that call completes without an exception,
        /// otherwise null.
        /// </summary>
        public string ExportToFile(SearchCriteria searchCriteria)
        {
            var filePath = Path.Combine(HardwareAbstractionHelper.GetFirstFixedDrive(), "Logs.xml");
            try
            {
                this.CheckChannelState();
                if (m_service != null)
                {
                    m_service.ExportToFile(searchCriteria, filePath);
                    return filePath;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        public long GetSpaceTaken()
        {
            // -1 marks "unknown", so a caller can tell an unreachable service apart from an empty
            // log.
            long spaceTaken = -1;

            try
            {
                this.CheckChannelState();

                if (m_service != null)
                {
                    spaceTaken = m_service.GetSpaceTaken();
                }
            }
            catch (Exception)
            {
            }
            return spaceTaken;
        }

        public bool IsSourceActive(string source)
        {
            try
            {
                this.CheckChannelState();
                return m_service != null && m_service.IsSourceActive(source);
            }
            catch
            {
                return false;
            }
        }

        public void LogDebug(string source, string message, Exception exception)
        {
            this.LogEntry(new LogEntry(SeverityLevels.Debug, source, message)
            {
                Exception = exception
            });
        }

        /// <summary>
        /// Never throws: every failure, including a null Source or an unreachable service, is
        /// dropped after the console echo.
        /// </summary>
        public void LogEntry(LogEntry entry)
        {
            try
            {
                Console.WriteLine("Sharp LOG: {0:yyyy MMMM dd HH:mm:ss.fff} {1}", entry.Timestamp, entry.Message);

                lock (this.SourcesToRegisterSyncRoot)
                {
                    // Carries the source's registration flag with the entry, so the receiving side
                    // can enable a source it has not yet registered.
                    if (this.SourcesToRegister.TryGetValue(entry.Source, out bool isActive))
                    {
                        entry.EnableSourceOnRegistration = isActive;
                    }
                }

                //Publish Logs Entries
                if (entry.Synchronous)
                {
                    // Synchronous entries need the channel; if it cannot be rebuilt, m_service is
                    // null, and the resulting exception is swallowed below.
                    this.CheckChannelState();

                    m_service.InsertLog(entry);
                }
                else
                {
                    // The default path is one UDP datagram to the local listener with no
                    // acknowledgement, so a lost or oversized datagram is silently dropped.
                    var data = entry.Serialize();
                    UdpClient.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, m_udpPort));
                }
            }
            catch (Exception)
            {
                return;
            }
        }

        public void LogError(string source, string message, Exception exception)
        {
            this.LogEntry(new LogEntry(SeverityLevels.Error, source, message)
            {
                Exception = exception
            });
        }

        public void LogInformation(string source, string message)
        {
            this.LogEntry(new LogEntry(SeverityLevels.Information, source, message));
        }

        public void LogPerformance(string source, string message)
        {
            this.LogEntry(new LogEntry(SeverityLevels.Performance, source, message));
        }

        public void LogWarning(string source, string message, Exception exception)
        {
            this.LogEntry(new LogEntry(SeverityLevels.Warning, source, message)
            {
                Exception = exception
            });
        }

        /// <summary>
        /// Records the source first, so it is registered on the next channel even if the remote
        /// call fails now; a repeated name keeps its first isActive value.
        /// </summary>
        public void RegisterSourceIfNecessary(string sourceName, bool isActive)
        {
            //Register now or later.
            lock (this.SourcesToRegisterSyncRoot)
            {
                if (!this.SourcesToRegister.ContainsKey(sourceName))
                {
                    this.SourcesToRegister.Add(sourceName, isActive);
                }
            }

            try
            {
                this.CheckChannelState();
                // The null check covers a channel that could not be created; the recorded entry is
                // replayed once the service is reachable.
                m_service?.RegisterSourceIfNecessary(sourceName, isActive);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns null instead of throwing on any failure, including the service not being
        /// initialized.
        /// </summary>
        public async Task<Collection<LogEntry>> SelectAsync(SearchCriteria searchCriteria)
        {
            try
            {
                this.CheckChannelState();
                if (m_service == null)
                    throw new NullReferenceException("Service not initialized");

                // Bridges the service's Begin/End pair into a Task, so the select runs without
                // blocking the calling thread.
                return await Task.Factory.FromAsync(m_service.BeginSelect, m_service.EndSelect, searchCriteria, null);
            }
            catch (Exception)
            {
            }

            return null;
        }

        public bool UnregisterSource(string sourceName)
        {
            // The name is removed locally before the remote call, so even when that call fails the
            // source is not replayed on a later reconnect.
            lock (this.SourcesToRegisterSyncRoot)
            {
                if (this.SourcesToRegister.ContainsKey(sourceName))
                {
                    this.SourcesToRegister.Remove(sourceName);
                }
            }

            try
            {
                this.CheckChannelState();
                if (m_service == null)
                    return false;
                m_service.UnregisterSource(sourceName);
            }
            catch
            {
                return false;
            }
            // True only when the remote call returned; it does not report whether the source
            // existed.
            return true;
        }

        public bool UpdateSource(string sourceName, TimeSpan activeTimeSpan)
        {
            try
            {
                this.CheckChannelState();
                if (m_service == null)
                    return false;
                m_service.UpdateSource(sourceName, activeTimeSpan);
            }
            catch
            {
                return false;
            }
            return true;
        }

        #endregion Implementation of ILogClient

        /// <summary>
        /// Drops only the WCF proxy; the UDP sender stays open, so asynchronous logging keeps
        /// working and later calls can reconnect.
        /// </summary>
        internal void Close()
        {
            lock (this.ChannelLifecycleSyncRoot)
            {
                this.DisposeServiceProxy();
            }
        }

        /// <summary>
        /// Ensures m_service is usable before a remote call; exceptions from the replayed
        /// registrations propagate to the caller's catch.
        /// </summary>
        private void CheckChannelState()
        {
            lock (this.ChannelLifecycleSyncRoot)
            {
                var channel = m_service as IClientChannel;

                if (channel == null)
                {
                    // The channel has never been opened before or has been fully closed.
                    // Recreate it.
                    if (m_service != null)
                        return;

                    this.CreateChannelToLogger();
                    this.ProcessPendingSourceRegistrations();

                    return;
                }

                // Opening counts as usable, so a channel still connecting is not torn down and
                // recreated by a concurrent caller.
                if (channel.State == CommunicationState.Opened || channel.State == CommunicationState.Opening)
                    return;

                this.DisposeServiceProxy();
                this.CreateChannelToLogger();
                this.ProcessPendingSourceRegistrations();
            }
        }

        private void CreateChannelToLogger()
        {
            try
            {
                // Limits are raised to their maximums, so large query results and exports are not
                // rejected on size, and an idle connection is not dropped by the receive timeout.
                var binding = new NetTcpBinding
                {
                    MaxReceivedMessageSize = int.MaxValue //We can receive big messages (50-100 MB)
                };
                binding.ReceiveTimeout = TimeSpan.MaxValue;
                binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
                // Any previous factory is aborted before it is replaced, so it is not left open
                // without a reference.
                m_factory?.Abort();
                var factory = m_factory = new ChannelFactory<ILogger>(binding, new EndpointAddress(m_endpointUri));
                // Raises the object-graph item limit on each contract operation, so large
                // collections of entries can be deserialized.
                foreach (var operation in factory.Endpoint.Contract.Operations)
                {
                    DataContractSerializerOperationBehavior dataContractBehavior =
                            operation.Behaviors.Find<DataContractSerializerOperationBehavior>()
                                    as DataContractSerializerOperationBehavior;
                    if (dataContractBehavior != null)
                    {
                        dataContractBehavior.MaxItemsInObjectGraph = int.MaxValue;
                    }
                }

                m_service = factory.CreateChannel();

                if (m_service == null)
                    return;

                var clientChannel = (IClientChannel)m_service;
                // Subscribed before Open, so a fault raised while opening still clears the proxy
                // through OnChannelFactoryFaulted.
                clientChannel.Faulted += this.OnChannelFactoryFaulted;
                clientChannel.Open();

                if (!m_connected)
                {
                    m_connected = true;
                }
            }
            catch (Exception)
            {
                // A failed Open leaves either a channel that is not Opened or, after the Faulted
                // handler, a null proxy; in both cases the next CheckChannelState rebuilds it.
                if (m_connected)
                {
                    m_connected = false;
                }
            }
        }

        /// <summary>
        /// Callers hold ChannelLifecycleSyncRoot; a healthy channel is closed gracefully, while a
        /// faulted one is aborted, because Close on a faulted channel would throw.
        /// </summary>
        private void DisposeServiceProxy()
        {
            if (m_service == null)
                return;

            var communicationObject = m_service as IClientChannel;

            if (communicationObject != null)
            {
                try
                {
                    if (communicationObject.State != CommunicationState.Faulted)
                    {
                        communicationObject.Close();
                        communicationObject.Dispose();
                    }
                    else
                    {
                        communicationObject.Abort();
                    }
                }
                catch (CommunicationException)
                {
                    communicationObject.Abort();
                }
                catch (TimeoutException)
                {
                    communicationObject.Abort();
                }
                catch (Exception)
                {
                    // Unexpected exceptions are rethrown after the abort, and the fields below are
                    // then left unchanged.
                    communicationObject.Abort();
                    throw;
                }
            }

            m_factory?.Abort();
            m_factory = null;
            m_service = null;
        }

        /// <summary>
        /// Takes SourcesToRegisterSyncRoot while the caller holds the channel lock; other methods
        /// take the sources lock alone, so this lock order is consistent.
        /// </summary>
        private void ProcessPendingSourceRegistrations()
        {
            lock (this.SourcesToRegisterSyncRoot)
            {
                if (m_service == null)
                    return;

                // Every recorded source is sent again, and a failure on one stops the loop and
                // propagates to the caller.
                foreach (KeyValuePair<string, bool> keyValue in this.SourcesToRegister)
                {
                    m_service.RegisterSourceIfNecessary(keyValue.Key, keyValue.Value);
                }
            }
        }
    }
}
