using Lantedor.Communication.Diagnostics;
using Lantedor.Communication.Security.Cryptography;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

namespace Lantedor.Communication.Session
{
    /// <summary>
    /// Represents a session on the server
    /// </summary>
    public sealed class ServerSession : EncryptionSession
    {
        private int m_refCount;

        /// <summary>
        /// Reference counter
        /// </summary>
        public int RefCount
        {
            get { return m_refCount; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="clientRsaKey">client's RSA public key</param>
        public ServerSession(string clientRsaKey)
        {
            if (string.IsNullOrEmpty(clientRsaKey))
            {
                throw new ArgumentNullException("clientRsaKey");
            }

            m_sourceRsaProvider = RsaProviderFactory.Instance.RequestServerEncryptionProvider(false);
            m_destRsaProvider = new RsaEncryptionProvider(clientRsaKey);
            
            //provide entropy for symetric encryption, the server is the first side of the conversation
            m_aesProvider = new AesEncryptionProvider();

            SessionId = Guid.NewGuid();
            WcfSecurityLogManager.TraceInformation("New Server Session " + SessionId);

            m_refCount = 0;
        }

        #region Disposable implementation
        /// <summary>
        /// Disposes resources used by the instance
        /// </summary>
        /// <param name="disposing"><see langword="true"/> to also dispose managed resources</param>
        protected override void Dispose(bool disposing)
        {
            if (m_disposed)
            {
                return;
            }
            base.Dispose(disposing);
        }
        #endregion

        /// <summary>
        /// Atomically increase message reference
        /// </summary>
        public void AddRef()
        {
            Interlocked.Increment(ref m_refCount);
        }
        
        /// <summary>
        /// Construct the OpenSessionReponse message for sending to the client
        /// </summary>
        /// <param name="version">message version</param>
        public ServerCorrelationState GenerateOpenSessionResponse(MessageVersion version)
        {
            WcfSecurityLogManager.TraceInformation("Generating OpenSessionResponse");
            
            var response = new OpenSessionResponse
            {
                SessionId = SessionId,
                RsaPublicKey = m_sourceRsaProvider.PublicKey,
                SaltBytes = m_destRsaProvider.Encrypt(m_aesProvider.SaltBytes),
                KeyPhrase = m_destRsaProvider.Encrypt(m_aesProvider.KeyPhrase),
                VectorPhrase = m_destRsaProvider.Encrypt(m_aesProvider.VectorPhrase)
            };

            Message basicResponse = MessageConverter<OpenSessionResponse>.Instance.ConvertToBasicMessage(response, version);
            return new ServerCorrelationState(CorrelationAction.ReplaceMessage) { InnerMessage = basicResponse };
        }

        /// <summary>
        /// Process the received request on the server and returns a correlation state containing
        /// the response message triggered by the sent request - when the request does not target a web service method but
        /// is a security action
        /// </summary>
        /// <param name="request">Request to process</param>
        /// <returns>a CorrelationState instance with an <see cref="CorrelationAction.EncryptMessage"/> 
        /// correlation action - Resulting <see cref="Message"/> is the encrypted message that will be processed
        /// by the service
        /// </returns>
        public ServerCorrelationState ProcessReceivedRequest(ref Message request)
        {
            string actionName = request.GetSecurityActionName();

            switch (actionName)
            {
                case "LantedorOpenSessionRequestAction":
                    return GenerateOpenSessionResponse(request.Version);

                case "LantedorHandleEncryptedMessageAction":
                    request = DecryptMessage(request, true);
                    AddRef();
                    return new ServerCorrelationState(CorrelationAction.EncryptMessage) { Session = this };

                default:
                    throw new FaultException("Unknown secure message received by server");
            }
        }

        /// <summary>
        /// Atomically decrease message reference
        /// </summary>
        public void ReleaseRef()
        {
            Interlocked.Decrement(ref m_refCount);
        }
    }
}
