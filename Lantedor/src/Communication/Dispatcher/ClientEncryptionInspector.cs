/*
 * Client-side WCF message inspector that, when enabled, hands each outgoing request to a
 * ClientSession. The session opens the encrypted session if needed, encrypts the request and
 * returns a correlation state that holds a plain copy of it. On reply, the inspector checks that
 * correlation state and the secure session-id header. It then decrypts the reply or, for the reset
 * action, resets the session and resends the stored copy over the session's own request channel.
 * Replies without correlation state pass through unchanged. The session is created in the
 * constructor and released on Dispose.
 */
using Lantedor.Communication.Diagnostics;
using Lantedor.Communication.Session;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;

namespace Lantedor.Communication.Dispatcher
{
    /// <summary>
    /// WCF dispatcher used to intercept message flow between client and server
    /// </summary>
    public class ClientEncryptionInspector : IClientMessageInspector, IDisposable
    {
        //lock for disposal
        private readonly object m_sessionLock;
        /// <summary>
        /// Set by the first Dispose call, so any later call, including the finalizer's, returns at
        /// once.
        /// </summary>
        private bool m_disposed;
        private ClientSession m_session;

        /// <summary>
        /// indicates whether this inspector is active or pass through
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Read under m_sessionLock; after Dispose(true) this returns null.
        /// </summary>
        internal ClientSession Session
        {
            get { lock (m_sessionLock) { return m_session; } }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="enabled"><c>true</c> if encryption is enabled, <c>false</c> otherwise</param>
        /// <param name="binding">WCF binding to use for secure transport</param>
        /// <param name="endpointAddress">Address of the server</param>
        public ClientEncryptionInspector(bool enabled, Binding binding, EndpointAddress endpointAddress)
        {
            Enabled = enabled;
            m_sessionLock = new object();
            // The session opens its request channel at once, so this constructor throws on a null
            // binding or address or when the channel cannot open.
            m_session = new ClientSession(binding, endpointAddress);
        }

        #region IDisposable implementation
        /// <summary>
        /// Dispose resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~ClientEncryptionInspector()
        {
            Dispose(false);
        }

        /// <summary>
        /// The finalizer path only marks the object disposed; the session is a managed object with
        /// its own finalizer and is left alone.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (m_disposed)
            {
                return;
            }

            m_disposed = true;

            if (!disposing)
            {
                return;
            }

            if (m_session == null)
            {
                return;
            }

            m_session.Dispose();
            m_session = null;
        }

        #endregion IDisposable implementation
        
        #region IClientMessageInspector implementation
        /// <summary>
        /// Perform the necessary steps to process the server response, decrypt the data
        /// </summary>
        /// <param name="reply">response to decrypt and process</param>
        /// <param name="correlationState">correlation state stored in the <see cref="IClientMessageInspector.BeforeSendRequest"/> method</param>
        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
            WcfSecurityLogManager.TraceInformation("Client received a reply message");

            if (null == reply)
            {
                return;
            }

            // When Enabled is false, BeforeSendRequest returns null, so replies to unencrypted
            // requests leave here untouched.
            if (null == correlationState)
            {
                // Correlation state is missing, this response should be ignored.
                return;
            }


            var communicationState = correlationState as ClientCorrelationState;
            if (null == communicationState)
            {
                // Correlation state is of the wrong type.
                return;
            }
                
            // A fault without the session header is passed to the caller as is; any other unmarked
            // reply is rejected.
            if (!EncryptionSession.IsSecureMessage(reply))
            {
                WcfSecurityLogManager.TraceWarning("Client received a message with empty session id");
                if (reply.IsFault)
                {
                    return;
                }

                throw new SecurityMessageException("Client received a message with empty session id");
            }

            string actionName = reply.GetSecurityActionName();
            switch (actionName)
            {   
                // The session's keys and id are dropped, then the plain copy kept in the
                // correlation state is encrypted again by BeforeSendRequest, which blocks until a
                // new session opens, and is sent synchronously on the session's channel rather
                // than the caller's.
                case "LantedorPingSessionCommandAction":
                    lock (m_session)
                    {
                        m_session.Reset();
                    }
                    
                    Message resendMessage = communicationState.InnerMessage;
                    var newState = Session.BeforeSendRequest(ref resendMessage);

                    WcfSecurityLogManager.TraceInformation("Resend the message and wait for response");
                    Message innerResponse = Session.RequestChannel.Request(resendMessage);

                    // The reply is replaced before the checks, so a fault from the resend reaches
                    // the caller undecrypted.
                    reply = innerResponse;
                    if (!EncryptionSession.IsSecureMessage(innerResponse))
                    {
                        if (innerResponse.IsFault)
                        {
                            break;
                        }

                        WcfSecurityLogManager.TraceWarning("Client received a message with empty session id");
                        throw new SecurityMessageException("Client received a message with empty session id");
                    }

                    actionName = innerResponse.GetSecurityActionName();
                    // A secure response with any other action is returned without decryption.
                    if (!String.Equals(actionName, "LantedorHandleEncryptedMessageAction"))
                    {
                        break;
                    }

                    WcfSecurityLogManager.TraceInformation("Decrypt the new response");
                    // With resetHeaders false, the decrypted message keeps the headers it was
                    // serialized with, not those of the wire reply.
                    reply = Session.DecryptMessage(innerResponse, false);
                    break;

                case "LantedorHandleEncryptedMessageAction":
                    reply = Session.DecryptMessage(reply, false);
                    break;

                default:
                    // Unknown actions are only logged; the reply stays as received.
                    WcfSecurityLogManager.TraceWarning("Client received a secure message with unknown action:" + reply.Headers.Action);
                    break;
            }
        }

        /// <summary>
        /// Initialize the encryption process
        /// </summary>
        /// <param name="request">Request to process</param>
        /// <param name="channel">channel</param>
        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            WcfSecurityLogManager.TraceInformation("Client is sending a request to " + channel.RemoteAddress);
            // The returned object becomes correlationState in AfterReceiveReply.
            return Enabled ? Session.BeforeSendRequest(ref request) : null;
        }
        #endregion
    }
}
