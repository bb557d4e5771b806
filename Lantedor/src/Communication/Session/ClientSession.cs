/*
 * Client half of the encrypted session, owning a dedicated request channel to the server. On first
 * use, BeforeSendRequest starts an asynchronous OpenSessionRequest carrying the client's RSA
 * public key, then blocks on a ManualResetEvent for up to the binding's send timeout. The
 * completion callback reads the OpenSessionResponse, RSA-decrypts the salt, key and vector, builds
 * the AES provider and signals the event. Once open, each request is buffered, a plain copy is
 * kept in the correlation state, and the original is replaced by its encrypted and signed form.
 * Reset clears the keys and flags so that the next request negotiates again.
 */
using Lantedor.Communication.Diagnostics;
using Lantedor.Communication.Security.Cryptography;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

namespace Lantedor.Communication.Session
{
    /// <summary>
    /// Session specific for client
    /// </summary>
    public sealed class ClientSession : EncryptionSession
    {
        /// <summary>
        /// Supplies the message version for negotiation messages and the SendTimeout that serves
        /// both as the request timeout and as the wait limit in BeforeSendRequest.
        /// </summary>
        private readonly Binding m_binding;
        /// <summary>
        /// Guards m_sessionOpened, m_openingSession and the event signal, shared between
        /// AsyncOpenSession and the completion callback.
        /// </summary>
        private readonly object m_openSessionLock;
        /// <summary>
        /// Failure recorded by the callback; BeforeSendRequest throws it when the wait ends without
        /// an open session.
        /// </summary>
        private SecurityMessageException m_lastOpenSessionError;
        /// <summary>
        /// True while an open request is in flight, so concurrent callers wait on the same event
        /// instead of sending another request.
        /// </summary>
        private bool m_openingSession;
        /// <summary>
        /// A manual-reset event stays signalled after an open completes, so every waiting thread
        /// and every later wait passes until it is reset.
        /// </summary>
        private ManualResetEvent m_openSessionResponseReceived;

        private ChannelFactory<IRequestChannel> m_requestChannelFactory;
        private bool m_sessionOpened;
        /// <summary>
        /// native channel for encryption
        /// </summary>
        public IRequestChannel RequestChannel { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public ClientSession(Binding binding, EndpointAddress endpointAddress)
        {
            if (null == binding)
            {
                throw new ArgumentNullException("binding");
            }

            if (null == endpointAddress)
            {
                throw new ArgumentNullException("endpointAddress");
            }

            m_openSessionLock = new object();

            // Its public key travels in the open request, and it decrypts the AES material the
            // server returns.
            m_sourceRsaProvider = RsaProviderFactory.Instance.RequestClientEncryptionProvider(false);
            m_binding = binding;
            m_openSessionResponseReceived = new ManualResetEvent(false);

            m_requestChannelFactory = new ChannelFactory<IRequestChannel>(binding, endpointAddress);
            // If the factory faults, it is aborted by OnCommunicationFaulted.
            m_requestChannelFactory.Faulted += OnCommunicationFaulted;
            RequestChannel = m_requestChannelFactory.CreateChannel();
            // The channel is opened eagerly, so connection failures surface from the constructor.
            RequestChannel.Open();
        }

        /// <summary>
        /// Disposes resources used by the instance
        /// </summary>
        /// <param name="disposing"><see langword="true"/> to also dispose managed resources</param>
        protected override void Dispose(bool disposing)
        {
            // Only the disposing path closes the event, channel and factory; the base then
            // disposes the peer RSA and AES providers and sets m_disposed.
            if (m_disposed)
            {
                return;
            }

            if (disposing)
            {
                if (m_openSessionResponseReceived != null)
                {
                    m_openSessionResponseReceived.Close();
                    m_openSessionResponseReceived = null;
                }

                DisposeNativeChannel();
                DisposeChannelFactory();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Aborts the faulted sender, since a faulted WCF communication object cannot be closed
        /// normally.
        /// </summary>
        private static void OnCommunicationFaulted(object sender, EventArgs e)
        {
            WcfSecurityLogManager.TraceWarning("Native Channel Communication faulted");
            ICommunicationObject communication = sender as ICommunicationObject;
            if (communication != null)
            {
                communication.Abort();
            }
        }

        /// <summary>
        /// Runs on a WCF thread when the open request completes, faults or times out.
        /// </summary>
        private void OnOpenSessionResponseReceived(IAsyncResult asyncResult)
        {
            bool sessionOpened = false;
            try
            {
                Message responseMessage = RequestChannel.EndRequest(asyncResult);

                
                WcfSecurityLogManager.TraceInformation("OnOpenSessionResponseReceived");
                OpenSessionResponse response;

                // A fault reply records its reason as the error; the finally block still signals
                // waiters, with sessionOpened left false.
                if (responseMessage.IsFault)
                {
                    MessageFault fault = MessageFault.CreateFault(responseMessage, 32767);
                    // Retrieve the information from the fault here.
                    m_lastOpenSessionError = new SecurityMessageException(fault.Reason.ToString());
                    return;
                }
                response = MessageConverter<OpenSessionResponse>.Instance.ConvertToTypedMessage(responseMessage);
                 
                
                // SessionId and all keys are set before sessionOpened becomes true.
                InitializeClient(response);
                sessionOpened = true;
                WcfSecurityLogManager.TraceInformation("Session Opened successfully");
            }
            catch (Exception e)
            {
                WcfSecurityLogManager.TraceError(e);
                m_lastOpenSessionError = new SecurityMessageException(e.Message, e);
            }
            finally
            {
                // The finally block runs on every path, so waiters are always released, and the
                // flags are written under the lock before Set, so a woken thread sees the final
                // state.
                lock (m_openSessionLock)
                {
                    m_sessionOpened = sessionOpened;
                    m_openingSession = false;
                    // The event is read into a local because Dispose can close the event and clear
                    // the field; Set on a closed event raises the ObjectDisposedException caught
                    // below.
                    ManualResetEvent waitEvent = m_openSessionResponseReceived;
                    // reason for catching any error is that the channelstack/channelmanager that originally 
                    // got the timeout should be able to close the thread and unblock the main thread if it 
                    // was blocked on waiting for the open response. 
                    if (waitEvent != null)
                    {
                        try
                        {
                            waitEvent.Set();
                        }
                        catch (ObjectDisposedException)
                        {
                            // Do nothing
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This method is called when the inspector is ready to send a request to the server
        /// </summary>
        /// <param name="request">Message that will be sent to the server</param>
        public ClientCorrelationState BeforeSendRequest(ref Message request)
        {
            // Example: two threads send at once. The first starts the open, the second sees
            // m_openingSession and returns from AsyncOpenSession, and both wait on one event, for
            // 60000 ms with a one-minute SendTimeout.
            if (!m_sessionOpened)
            {
                AsyncOpenSession();

                if (!m_openSessionResponseReceived.WaitOne((int)m_binding.SendTimeout.TotalMilliseconds))
                {
                    throw new SecurityMessageException("Open session operation has timed out");
                }

                if (!m_sessionOpened)
                {
                    // The event was signalled but the open failed, so this is the fault reason or
                    // exception saved by the callback.
                    throw m_lastOpenSessionError;
                }
            }
            
            WcfSecurityLogManager.TraceInformation("Sending encrypted message to server");
            //make a copy of the incoming request for correlation
            MessageBuffer bufferedCopy = request.CreateBufferedCopy(Int32.MaxValue);
            ClientCorrelationState correlationState = new ClientCorrelationState() { InnerMessage = bufferedCopy.CreateMessage() };

            //replace the original message with the encrypted copy
            request = EncryptMessage(bufferedCopy);
            return correlationState;
        }


        /// <summary>
        /// Configures the client encryption objects based on the OpenSessionResponse message, called when the response is received by the dispatcher
        /// </summary>
        /// <param name="response"><see cref="OpenSessionResponse"/> object received from the server</param>
        public void InitializeClient(OpenSessionResponse response)
        {
            WcfSecurityLogManager.TraceInformation("InitializeClient with SessionId " + response.SessionId);

            SessionId = response.SessionId;
            // The server's public key is kept to verify signatures on later encrypted replies.
            m_destRsaProvider = new RsaEncryptionProvider(response.RsaPublicKey);

            // Each of the three values arrives encrypted with the client's public key and is
            // decrypted with this side's provider.
            byte[] saltBytes = m_sourceRsaProvider.Decrypt(response.SaltBytes);
            byte[] initVectPhrase = m_sourceRsaProvider.Decrypt(response.KeyPhrase);
            byte[] vectorBytes = m_sourceRsaProvider.Decrypt(response.VectorPhrase);

            m_aesProvider = new AesEncryptionProvider(saltBytes, initVectPhrase, vectorBytes);
        }


        /// <summary>
        /// keeps the rsa and symetric encryption objects and sets the session state to closed, setting
        /// refferences to null. on next request, session will be reopened automatically.
        /// </summary>
        public void Reset()
        {
            // SourceRsaProvider is kept; the event is reset so that a later wait blocks until the
            // next open completes.
            WcfSecurityLogManager.TraceInformation("Resetting Client Session");
            m_sessionOpened = false;
            m_openingSession = false;
            m_openSessionResponseReceived.Reset();
            SessionId = Guid.Empty; 
            
            m_destRsaProvider.Dispose();
            m_destRsaProvider = null;
            m_aesProvider.Dispose();
            m_aesProvider = null;
        }

        /// <summary>
        /// Does nothing when the session is already open or an open is in flight; otherwise it
        /// sends without blocking.
        /// </summary>
        private void AsyncOpenSession()
        {
            lock (m_openSessionLock)
            {
                if (m_sessionOpened || m_openingSession)
                {
                    return;
                }

                WcfSecurityLogManager.TraceInformation("AsyncOpenSession");

                // Cleared before sending, so a signal left by an earlier open cannot release
                // waiters early.
                m_openSessionResponseReceived.Reset();

                // Sent with an empty session id; the server's response supplies the id.
                var openSessionRequest = new OpenSessionRequest() { SessionId = Guid.Empty, RsaPublicKey = SourceRsaProvider.PublicKey };
                m_openingSession = true;
                try
                {
                    BeginSendSecurityMessage(openSessionRequest, OnOpenSessionResponseReceived);
                }
                catch
                {
                    // If the send throws synchronously, the flag is cleared so a later call can
                    // retry, and the exception propagates to BeforeSendRequest.
                    m_openingSession = false;
                    throw;
                }
            }
        }

        private IAsyncResult BeginSendSecurityMessage<TRequest>(TRequest message, AsyncCallback callback) where TRequest : SecureMessage
        {
            // Converts the typed contract into a Message of the binding's version; no async state
            // is passed, so the callback reads the result from RequestChannel.
            Message requestMessage = MessageConverter<TRequest>.Instance.ConvertToBasicMessage(message, m_binding.MessageVersion);

            return RequestChannel.BeginRequest(requestMessage, m_binding.SendTimeout, callback, null);
        }

        #region DisposeHelpers

        /// <summary>
        /// Unhooks the fault handler, then closes gracefully; communication and timeout errors fall
        /// back to Abort and are swallowed, while any other error aborts and is rethrown, leaving
        /// the field set.
        /// </summary>
        private void DisposeChannelFactory()
        {
            if (m_requestChannelFactory == null)
            {
                return;
            }

            m_requestChannelFactory.Faulted -= OnCommunicationFaulted;

            try
            {
                m_requestChannelFactory.Close();
            }
            catch (CommunicationException)
            {
                m_requestChannelFactory.Abort();
            }
            catch (TimeoutException)
            {
                m_requestChannelFactory.Abort();
            }
            catch (Exception)
            {
                m_requestChannelFactory.Abort();
                throw;
            }

            m_requestChannelFactory = null;
        }

        /// <summary>
        /// Uses the same close-then-abort rule for the channel; the property is cleared only when
        /// no exception is rethrown.
        /// </summary>
        private void DisposeNativeChannel()
        {
            if (RequestChannel == null)
            {
                return;
            }

            try
            {
                RequestChannel.Close();
            }
            catch (CommunicationException)
            {
                RequestChannel.Abort();
            }
            catch (TimeoutException)
            {
                RequestChannel.Abort();
            }
            catch (Exception)
            {
                RequestChannel.Abort();
                throw;
            }

            RequestChannel = null;
        }

        #endregion
    }
}
