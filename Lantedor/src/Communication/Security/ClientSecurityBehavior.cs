using Lantedor.Communication.Dispatcher;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Lantedor.Communication.Security
{
    public class ClientSecurityBehavior : IEndpointBehavior, IDisposable
    {
        private readonly ClientEncryptionInspector m_encryptionInspector;
        private bool m_disposed;

        public bool EncryptionEnabled
        {
            get { return m_encryptionInspector.Enabled; }
            set
            {
                m_encryptionInspector.Enabled = value;
            }
        }

        public ClientSecurityBehavior(bool enableEncryption, Binding binding, EndpointAddress endpointAddress)
        {
            m_encryptionInspector = new ClientEncryptionInspector(enableEncryption, binding, endpointAddress);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~ClientSecurityBehavior()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    m_encryptionInspector.Dispose();
                }

                m_disposed = true;
            }
        }

        public void AddBindingParameters(ServiceEndpoint serviceEndpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint serviceEndpoint, ClientRuntime behavior)
        {
            behavior.MessageInspectors.Add(m_encryptionInspector);
        }

        public void ApplyDispatchBehavior(ServiceEndpoint serviceEndpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint serviceEndpoint)
        {
        }
    }
}
