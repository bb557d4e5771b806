/*
 * A client of one WCF service of contract T at a URL (HTTP, basic binding): Initialize opens a channel
 * to the URL, ServiceInterface calls it, TerminateExistingConnection closes it. A faulted channel
 * counts as disconnected. The patroller SNTP client (PlateReader.Extensions) derives from it.
 */
using System;
using System.ServiceModel;
using Lantedor.LicensePlateManagement.Logger;

namespace QualaZo.Common.Utilities.WCF
{
    public abstract class WcfClient<T> : IDisposable where T : class
    {
        private readonly object m_channelLock = new object();
        private ChannelFactory<T> m_channelFactory;

        protected WcfClient(string serviceName)
        {
            ServiceName = serviceName;
        }

        public string ServiceName { get; }

        protected T ServiceInterface { get; private set; }

        public bool IsConnected
        {
            get
            {
                var channel = ServiceInterface as ICommunicationObject;
                return channel != null && channel.State != CommunicationState.Faulted && channel.State != CommunicationState.Closed;
            }
        }

        protected bool Initialize(string url)
        {
            lock (m_channelLock)
            {
                TerminateExistingConnection();
                try
                {
                    var binding = new BasicHttpBinding(BasicHttpSecurityMode.None)
                    {
                        OpenTimeout = TimeSpan.FromSeconds(10),
                        SendTimeout = TimeSpan.FromSeconds(10)
                    };
                    m_channelFactory = new ChannelFactory<T>(binding, new EndpointAddress(url));
                    ServiceInterface = m_channelFactory.CreateChannel();
                    ((ICommunicationObject)ServiceInterface).Open();
                    return true;
                }
                catch (Exception e)
                {
                    Log.LogWarning(ServiceName, "Could not open a channel to " + url, e);
                    TerminateExistingConnection();
                    return false;
                }
            }
        }

        protected void TerminateExistingConnection()
        {
            lock (m_channelLock)
            {
                Close(ServiceInterface as ICommunicationObject);
                Close(m_channelFactory);
                ServiceInterface = null;
                m_channelFactory = null;
            }
        }

        public void Dispose()
        {
            TerminateExistingConnection();
        }

        private static void Close(ICommunicationObject communicationObject)
        {
            if (communicationObject == null)
            {
                return;
            }

            try
            {
                if (communicationObject.State == CommunicationState.Faulted)
                {
                    communicationObject.Abort();
                }
                else
                {
                    communicationObject.Close();
                }
            }
            catch (Exception)
            {
                communicationObject.Abort();
            }
        }
    }
}
