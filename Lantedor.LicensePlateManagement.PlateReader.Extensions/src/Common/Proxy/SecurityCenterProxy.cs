using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml;

using Qualazo.Common.Utilities.WcfSecurity;
using Lantedor.LicensePlateManagement.PlateReader.Extensions.SecurityCenter.v201309;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.Common.Proxy
{
    public class SecurityCenterProxy<T> : IDisposable where T : class
    {
        private static readonly TimeSpan SendTimeout = TimeSpan.FromMinutes(5);

        private readonly FailoverServers m_failoverServers;
        private readonly int m_serverPort;
        private readonly string m_serviceEndpointName;

        private Binding m_binding;
        private ChannelFactory<T> m_channelFactory;
        private bool m_disposed;

        private readonly object m_lock = new object();

        #region Public properties
        public String EndPointAddress
        {
            get
            {
                if (m_channelFactory != null)
                {
                    return m_channelFactory.Endpoint.Address.Uri.AbsoluteUri;
                }
                else
                {
                    return String.Empty;
                }
            }
        }

        public String IpAddress
        {
            get
            {
                if (ServiceInterface != null)
                {
                    return m_channelFactory.Endpoint.Address.Uri.Host;
                }
                else
                {
                    return String.Empty;
                }
            }
        }

        public T ServiceInterface { get; private set; }

        public int WcfPort
        {
            get
            {
                if (m_channelFactory != null)
                {
                    return m_channelFactory.Endpoint.Address.Uri.Port;
                }
                else
                {
                    return 0;
                }
            }
        }
        #endregion

        internal EndpointAddress CurrentEndpoint { get; private set; }
        #region Public events
        public event DelegateArgVoid CommunicationFaulted;
        #endregion

        public SecurityCenterProxy(String mainIP, string failoverIP, int serverPort, string serviceEndpointName)
        {
            m_failoverServers = new FailoverServers(mainIP);
            m_failoverServers.SetFailoverServers(new[] { failoverIP });
            m_serverPort = serverPort;
            m_serviceEndpointName = serviceEndpointName;

            InitializeProxy();
        }

        #region IDisposable
        /// <summary>
        /// Method to clean up resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Method to clean up resources.
        /// </summary>
        /// <param name="disposing">Flag to indicate calling dispose from dispose method or finalizer</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    DropConnection();
                }
            }

            m_disposed = true;
        }
        #endregion IDisposable

        #region Private methods
        private void OnChannelClosed(object sender, EventArgs e)
        {
            DropConnection();
        }

        private void OnCommunicationFaulted(object sender, EventArgs e)
        {
            Logger.Log.LogWarning("GatewayProxy", "Communication faulted");

            ICommunicationObject communicationObject = sender as ICommunicationObject;
            if (communicationObject != null)
            {
                communicationObject.Abort();
            }

            if (CommunicationFaulted != null)
            {
                CommunicationFaulted();
            }
        }
        #endregion

        public void DropConnection()
        {
            try
            {
                DisposeServiceProxy();
                DisposeChannelFactory();
            }
            catch (Exception e)
            {
                Logger.Log.LogWarning("GatewayProxy", "Dropping connection failed with exception. Continuing anyway.", e);
            }
        }


        public void SetFailoverServers(IEnumerable<string> servers)
        {
            m_failoverServers.SetFailoverServers(servers);
        }

        internal void InitializeProxy()
        {
            lock (m_lock)
            {
                DropConnection();

                try
                {
                    var currentMainIp = m_failoverServers.GetNextServer();

                    Logger.Log.LogInformation("GatewayProxy", string.Format("Initializing connection to: {0} ...", currentMainIp));

                    // Create a new URI which we append the WCF endpoint
                    UriBuilder queryUri = new UriBuilder(Uri.UriSchemeHttp, currentMainIp, m_serverPort, m_serviceEndpointName);
                    CurrentEndpoint = new EndpointAddress(queryUri.Uri);

                    // We don't need the HTTPS protocol since we are communicating over a closed network
                    m_binding = GetHttpBinding();

                    m_channelFactory = new ChannelFactory<T>(m_binding, CurrentEndpoint);
                    m_channelFactory.Closed += OnChannelClosed;
                    m_channelFactory.Faulted += OnCommunicationFaulted;

                    ServiceInterface = m_channelFactory.CreateChannel();

                    if (ServiceInterface != null)
                    {
                        ((IClientChannel)ServiceInterface).Faulted += SecurityCenterProxyFaulted;
                        Logger.Log.LogInformation("GatewayProxy", "GatewayProxy initialized.");
                    }
                    else
                    {
                        Logger.Log.LogWarning("GatewayProxy", "GatewayProxy could not be initialized. Connection to service could not be done.");
                    }
                }
                catch (Exception exception)
                {
                    DropConnection();
                    // The service configuration is not always well-formed.  ChannelFactory can throw an exception in this case.
                    Logger.Log.LogWarning("GatewayProxy", "GatewayProxy could not be initialized. ", exception);
                }
            }
        }


        private static Binding GetHttpBinding()
        {
            BasicHttpBinding basicHttpBinding = new BasicHttpBinding(BasicHttpSecurityMode.None) //Recommended for WCF-to-WCF communication.
            {
                CloseTimeout = new TimeSpan(0, 1, 0),                    // 1 minutes
                OpenTimeout = new TimeSpan(0, 1, 0),                     // 1 minutes
                ReceiveTimeout = new TimeSpan(0, 10, 0),                 // 10 minutes, Lowered from 30 minutes.
                SendTimeout = SendTimeout,                               // 5 minutes (No need to wait longer than that if it does not go through by then, they will resend the event anyway)
                AllowCookies = false,                                    // Kept to false, it's better to keepp this optimzation in case we need it.
                BypassProxyOnLocal = false,                              // Same as above.
                HostNameComparisonMode = HostNameComparisonMode.StrongWildcard, // Lets the server bind the socket w/ any ip.  Used, for example, with a server that has multiple NICs.
                MaxBufferSize = int.MaxValue,                            // Set so that if the client sends a large amount of data it doesn't get throttled.
                MaxBufferPoolSize = 2147483647,                          // Same as above.
                MaxReceivedMessageSize = 2147483647,                     // These are as big as you can get, but you can go lower if you like.
                MessageEncoding = WSMessageEncoding.Text,                // Text encoding is the quickest I've found (at least for my applications
                TextEncoding = Encoding.UTF8,                            // UTF8 is faster than Unicode
                TransferMode = TransferMode.Buffered,
                UseDefaultWebProxy = true,                               // Done because we don't have proxies on client side.
                ReaderQuotas = new XmlDictionaryReaderQuotas()           // Raised Reader Quotas to let objects to be bigger that just 16k
                {
                    MaxDepth = int.MaxValue,
                    MaxStringContentLength = int.MaxValue,
                    MaxBytesPerRead = int.MaxValue,
                    MaxNameTableCharCount = int.MaxValue,
                    MaxArrayLength = int.MaxValue
                }

            };
            return basicHttpBinding;
        }

        private void DisposeChannelFactory()
        {
            if (m_channelFactory != null)
            {
                m_channelFactory.Faulted -= OnCommunicationFaulted;
                m_channelFactory.Closed -= OnChannelClosed;

                try
                {
                    m_channelFactory.Close();
                }
                catch (CommunicationException)
                {
                    m_channelFactory.Abort();
                }
                catch (TimeoutException)
                {
                    m_channelFactory.Abort();
                }
                catch (Exception e)
                {
                    Logger.Log.LogInformation("GatewayProxy", "Exception while Disposing Channel Factory: " + e);
                    m_channelFactory.Abort();
                }
                finally
                {
                    m_channelFactory = null;
                }
            }
        }

        private void DisposeServiceProxy()
        {
            if (ServiceInterface != null)
            {
                IClientChannel clientChannel = (IClientChannel)ServiceInterface;
                try
                {
                    clientChannel.Faulted -= SecurityCenterProxyFaulted;
                    ((ICommunicationObject)clientChannel).Close();
                    clientChannel.Dispose();
                }
                catch (CommunicationException)
                {
                    clientChannel.Abort();
                }
                catch (TimeoutException)
                {
                    clientChannel.Abort();
                }
                catch (Exception e)
                {
                    Logger.Log.LogInformation("GatewayProxy", "Exception while Disposing Sevice Proxy: " + e);
                    clientChannel.Abort();
                }
                finally
                {
                    ServiceInterface = null;
                }
            }
        }

        private void SecurityCenterProxyFaulted(object sender, EventArgs e)
        {
            Logger.Log.LogWarning("GatewayProxy", "SecurityCenterProxy faulted");
            DropConnection();
        }
    }

}
