using Lantedor.Communication.Dispatcher;
using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Lantedor.Communication.Security
{
    public class ServerSecurityBehavior : IServiceBehavior, IDisposable
    {
        private readonly ServerEncryptionInspector m_encryptionInspector;
        private bool m_disposed;

        public bool AcceptNonEncryptedMessages
        {
            get { return m_encryptionInspector.AcceptNonEncryptedMessages; }
            set
            {
                m_encryptionInspector.AcceptNonEncryptedMessages = value;
            }
        }

        public bool EncryptionEnabled
        {
            get { return m_encryptionInspector.Enabled; }
            set
            {
                m_encryptionInspector.Enabled = value;
            }
        }

        public ServerSecurityBehavior(bool enableEncryption, bool acceptNonEncryptedMessages)
        {
            m_encryptionInspector = new ServerEncryptionInspector(enableEncryption, acceptNonEncryptedMessages);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~ServerSecurityBehavior()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            if (m_disposed)
            {
                return;
            }
            m_disposed = true;
            if (disposing)
            {
                m_encryptionInspector.Dispose();
            }
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
            {
                foreach (EndpointDispatcher endpointDispatcher in channelDispatcher.Endpoints)
                {
                    endpointDispatcher.AddressFilter = new SecurityMessageFilter(endpointDispatcher.AddressFilter);
                    endpointDispatcher.ContractFilter = new MatchAllMessageFilter();
                    endpointDispatcher.DispatchRuntime.MessageInspectors.Add(m_encryptionInspector);
                }
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }
    }
}
