using Lantedor.Communication.Diagnostics;
using Lantedor.Communication.Security.Cryptography;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Lantedor.Communication.Session
{
    /// <summary>
    /// Base abstract class for session objects on the client and the server
    /// </summary>
    public abstract class EncryptionSession : IDisposable
    {
        /// <summary>
        /// Session id
        /// </summary>
        public Guid SessionId { get; set; }

        /// <summary>
        /// RSA provider used to encrypt data sent by current application
        /// </summary>
        protected Security.Cryptography.RsaEncryptionProvider m_sourceRsaProvider;

        /// <summary>
        /// Public key of the remote application
        /// </summary>
        protected Security.Cryptography.RsaEncryptionProvider m_destRsaProvider;

        /// <summary>
        /// Symetrical encryption provider, random generated for each session
        /// </summary>
        protected Security.Cryptography.AesEncryptionProvider m_aesProvider;

        /// <summary>
        /// Whether or not this object has been disposed already
        /// </summary>
        protected bool m_disposed;

        /// <summary>
        /// Public key of current application
        /// </summary>
        public RsaEncryptionProvider SourceRsaProvider
        {
            get { return m_sourceRsaProvider; }
        }

        /// <summary>
        /// Public key of the peer application
        /// </summary>
        public RsaEncryptionProvider DestRsaProvider
        {
            get { return m_destRsaProvider; }
        }

        /// <summary>
        /// Symetric shared encryption provider
        /// </summary>
        public AesEncryptionProvider AesProvider
        {
            get { return m_aesProvider; }
        }
        
        /// <summary>
        /// Date time when the object was instantiated
        /// </summary>
        public DateTime CreationTime { get; private set; }

        /// <summary>
        /// Date time when the session was last used
        /// </summary>
        public DateTime LastUsageTime { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        protected EncryptionSession()
        {
            SessionId = Guid.Empty;

            m_sourceRsaProvider = null;
            m_destRsaProvider = null;
            m_aesProvider = null;
           
            CreationTime = DateTime.Now;
            LastUsageTime = DateTime.Now;
        }

        #region IDisposable Members

        /// <summary>
        /// Whether or not this object has been disposed already
        /// </summary>
        public bool Disposed
        {
            get { return m_disposed; }
        }

        #region Dispose pattern implementation
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes resources used by the instance
        /// </summary>
        /// <param name="disposing"><see langword="true"/> to also dispose managed resources</param>
        protected virtual void Dispose(bool disposing)
        {
            if (m_disposed)
            {
                return;
            }

            if (disposing)
            {
                if (m_destRsaProvider != null)
                {
                    m_destRsaProvider.Dispose();
                    m_destRsaProvider = null;
                }

                if (m_aesProvider != null)
                {
                    m_aesProvider.Dispose();
                    m_aesProvider = null;
                }
            }

            m_sourceRsaProvider = null;
            
            m_disposed = true;
        }

        /// <summary>
        /// Finalizer.
        /// </summary>
        ~EncryptionSession()
        {
            Dispose(false);
        }

        #endregion

        #endregion

        /// <summary>
        /// Reads the SessionId header from a message
        /// </summary>
        /// <returns>Session Id if it is found, <see cref="Guid.Empty"/> otherwise</returns>
        public static Guid GetSessionId(Message msg)
        {
            int index = msg.Headers.FindHeader("LantedorSecureSessionId", "http://secure-session.internal.example/");
            if (index >= 0)
            {
                return msg.Headers.GetHeader<Guid>(index);
            }

            return Guid.Empty;
        }

        /// <summary>
        /// Determines whether or not the message is a secure message created by one of our encryption inspectors
        /// </summary>
        /// <param name="msg">Message to examine</param>
        public static bool IsSecureMessage(Message msg)
        {
            int index = msg.Headers.FindHeader("LantedorSecureSessionId", "http://secure-session.internal.example/");
            if (index >= 0)
            {
                return true;
            }

            return false;
        }

        #region Encryption
        /// <summary>
        /// Returns the unencrypted (original) message
        /// </summary>
        /// <param name="encryptedMsg">Encrypted message</param>
        /// <param name="resetHeaders">If true, returned message will be stripped of security and encryption headers</param>
        public Message DecryptMessage(Message encryptedMsg, bool resetHeaders)
        {
            if (null == m_aesProvider)
            {
                throw new InvalidOperationException("Session not initialized");
            }

            WcfSecurityLogManager.TraceInformation("Decrypting Wcf Message");
            LastUsageTime = DateTime.Now;

            //get encrypted data from message body
            MessageVersion version = encryptedMsg.Headers.MessageVersion;
            EncryptedMessage encryptedMessage = MessageConverter<EncryptedMessage>.Instance.ConvertToTypedMessage(encryptedMsg);

            bool validSignature = m_destRsaProvider.VerifyData(encryptedMessage.InnerMessage, encryptedMessage.Signature);
            if (!validSignature)
            {
                WcfSecurityLogManager.TraceInformation("Wcf Message Invalid Signature Detected");
                throw new SecurityMessageException("Wcf Message Invalid Signature Detected");
            }

            WcfSecurityLogManager.TraceInformation("Wcf Message Signature Verified");

            //decrypt using aes
            byte[] decryptedMessageData = m_aesProvider.DecryptData(encryptedMessage.InnerMessage);

            //construct message from decrypted bytes (server message part)
            Message decryptedMessage = MessageXmlSerializer.ConvertFromXml(decryptedMessageData, version);
            if (resetHeaders)
            {
                decryptedMessage.Headers.Clear();
                decryptedMessage.CopyHeadersFrom(encryptedMsg);
                decryptedMessage.Properties.CopyProperties(encryptedMsg.Properties);
            }

            return decryptedMessage;
        }

        /// <summary>
        /// Encrypts a message
        /// prepares the message for sending via a dispatcher or via a native channel
        /// </summary>
        /// <param name="msg">message to encrypt</param>
        public Message EncryptMessage(Message msg)
        {
            if (m_aesProvider == null)
            {
                throw new InvalidOperationException("Session not initialized");
            }

            WcfSecurityLogManager.TraceInformation("Encrypting Wcf Message");
            LastUsageTime = DateTime.Now;

            MessageVersion version = msg.Headers.MessageVersion;
            byte[] messageBytes = MessageXmlSerializer.ConvertToXml(msg);

            var encryptedMessage = new EncryptedMessage
            {
                SessionId = SessionId,
                InnerMessage = m_aesProvider.EncryptData(messageBytes)
            };

            encryptedMessage.Signature = m_sourceRsaProvider.SignData(encryptedMessage.InnerMessage);

            //serialize using basic http binding
            Message encryptedRequest = MessageConverter<EncryptedMessage>.Instance.ConvertToBasicMessage(encryptedMessage, version);

            encryptedRequest.CopyHeadersFrom(msg);
            encryptedRequest.Properties.CopyProperties(msg.Properties);

            return encryptedRequest;
        }

        /// <summary>
        /// Encrypts a message from a buffer that contains the message headers.
        /// </summary>
        public Message EncryptMessage(MessageBuffer buffer)
        {
            return EncryptMessage(buffer.CreateMessage());
        }
        #endregion
    }
}
