using Lantedor.Communication.Diagnostics;
using Lantedor.Communication.Session;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Threading;

namespace Lantedor.Communication.Dispatcher
{
    internal class ServerEncryptionInspector : IDispatchMessageInspector, IDisposable
    {
        private readonly TimeSpan m_sessionResetTimeout = TimeSpan.FromDays(7);
        private readonly TimeSpan m_inactivityTimeout = TimeSpan.FromMinutes(30);
        private readonly object m_sessionsLock;
        public List<ServerSession> m_sessions;
        private Timer m_cleanupTimer;
        private bool m_disposed;

        public bool AcceptNonEncryptedMessages { get; set; }

        public bool Enabled { get; set; }

        public ServerEncryptionInspector(bool enabled, bool acceptNonEncryptedMessages)
        {
            Enabled = enabled;
            AcceptNonEncryptedMessages = acceptNonEncryptedMessages;
            m_sessions = new List<ServerSession>();
            m_sessionsLock = new object();
            StartCleanupTask();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~ServerEncryptionInspector()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    if (m_cleanupTimer != null)
                    {
                        m_cleanupTimer.Dispose();
                        m_cleanupTimer = null;
                    }
                    if (m_sessions != null)
                    {
                        foreach (ServerSession s in m_sessions)
                        {
                            s.Dispose();
                        }
                        m_sessions.Clear();
                        m_sessions = null;
                    }
                }
                m_disposed = true;
            }
        }

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            WcfSecurityLogManager.TraceInformation("Wcf AfterReceiveRequest from " + request.GetClientIpAddress());
            if (Enabled)
            {
                try
                {
                    if (!Session.EncryptionSession.IsSecureMessage(request))
                    {
                        if (AcceptNonEncryptedMessages)
                        {
                            //If the message is not secure and we accept that, we just return a Correlation State with no action
                            return new ServerCorrelationState(CorrelationAction.None);
                        }
                        else
                        {
                            WcfSecurityLogManager.TraceWarning("Received unsecured wcf message from " + request.GetClientIpAddress());
                            throw new FaultException("This service contract does not accept unsecured messages", new FaultCode("LantedorWcfSecurityPluginFault"));
                        }
                    }

                    Guid sessionId = Session.EncryptionSession.GetSessionId(request);
                    ServerSession session = GetSession(sessionId);

                    if (session == null) //Client doesn't know the session : It should be because this is a client first message 
                    {
                        return ProcessClientFirstSecureRequest(ref request, channel, instanceContext);
                    }

                    //If we know this session we validate if the message is correctly signed and generate the correlation state 
                    return session.ProcessReceivedRequest(ref request);
                }
                finally
                {
                    WcfSecurityLogManager.TraceInformation("Wcf End of AfterReceiveRequest from " + request.GetClientIpAddress());
                }
            }
            else
            {
                if (Session.EncryptionSession.IsSecureMessage(request))
                {
                    WcfSecurityLogManager.TraceWarning("Received secured wcf message from " + request.GetClientIpAddress());
                    throw new FaultException("This service contract does not accept secured messages", new FaultCode("LantedorWcfSecurityPluginFault"));
                }
                return null;
            }
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
            WcfSecurityLogManager.TraceInformation("Wcf BeforeSendReply");
            try
            {
                if (correlationState != null)
                {
                    ServerCorrelationState state = null;
                    try
                    {
                        state = (ServerCorrelationState)correlationState;
                        Session.EncryptionSession session = state.Session;

                        switch (state.Action)
                        {
                            case CorrelationAction.ReplaceMessage:
                                reply = state.InnerMessage;
                                break;

                            case CorrelationAction.EncryptMessage:
                                reply = session.EncryptMessage(reply);
                                break;

                            case CorrelationAction.None:
                                break;

                            default:
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        WcfSecurityLogManager.TraceError("Error in BeforeSendReply " + ex.ToString());
                        reply = CreateFault(reply.Version, "Receive invalid correlation state from service:" + ex.ToString(), reply.Headers.Action);
                    }
                    finally
                    {
                        if (state != null && state.Session != null)
                        {
                            state.Session.ReleaseRef();
                            state.Session = null;
                        }
                    }
                }
            }
            finally
            {
                WcfSecurityLogManager.TraceInformation("Wcf End of BeforeSendReply");
            }
        }

        public Message CreateFault(MessageVersion version, string reason, string action)
        {
            MessageFault messageFault = MessageFault.CreateFault(
                new FaultCode("LantedorWcfSecurityPluginFault"), reason);
            return Message.CreateMessage(version, messageFault, action);
        }

        #region private methodes

        private void Cleanup(object state)
        {
            lock (m_sessionsLock)
            {
                try
                {
                    WcfSecurityLogManager.TraceInformation("Cleanup called");
                    List<ServerSession> sessionsToBeRemoved = new List<ServerSession>();
                    foreach (ServerSession session in m_sessions)
                    {
                        TimeSpan inactivityTime = DateTime.Now - session.LastUsageTime;
                        if (inactivityTime >= m_inactivityTimeout)
                        {
                            sessionsToBeRemoved.Add(session);
                        }
                    }
                    foreach (ServerSession session in sessionsToBeRemoved)
                    {
                        WcfSecurityLogManager.TraceWarning("Removing Session " + session.SessionId + " due to inactivity");
                        m_sessions.Remove(session);
                        session.Dispose();
                    }

                    sessionsToBeRemoved.Clear();
                    foreach (ServerSession session in m_sessions)
                    {
                        TimeSpan sessionAliveTime = DateTime.Now - session.CreationTime;
                        if (sessionAliveTime >= m_sessionResetTimeout && session.RefCount == 0)
                        {
                            sessionsToBeRemoved.Add(session);
                        }
                    }
                    foreach (ServerSession session in sessionsToBeRemoved)
                    {
                        WcfSecurityLogManager.TraceWarning("Removing Session " + session.SessionId + " in order to renew AES key at client next request");
                        m_sessions.Remove(session);
                        session.Dispose();
                    }
                    sessionsToBeRemoved.Clear();
                }
                catch (Exception ex)
                {
                    WcfSecurityLogManager.TraceError("Error while doing cleanup " + ex.ToString());
                }
            }
        }

        private ServerSession GetSession(Guid sessionId)
        {
            lock (m_sessionsLock)
            {
                return m_sessions.Find(s => s.SessionId == sessionId);
            }
        }

        private ServerCorrelationState OpenSession(OpenSessionRequest openRequest, MessageVersion version)
        {
            WcfSecurityLogManager.TraceInformation("Server processing OpenSession request");
            ServerSession session = new ServerSession(openRequest.RsaPublicKey);
            lock (m_sessionsLock)
            {
                m_sessions.Add(session);
            }
            return session.GenerateOpenSessionResponse(version);
        }

        private ServerCorrelationState ProcessClientFirstSecureRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            try
            {
                string action = request.GetSecurityActionName();

                if (action == "LantedorOpenSessionRequestAction")
                {
                    var openRequest = MessageConverter<OpenSessionRequest>.Instance.ConvertToTypedMessage(request);
                    return OpenSession(openRequest, request.Version);
                }
                else if (action == "LantedorHandleEncryptedMessageAction")
                {
                    var resetCmd = new ResetSessionCommand();
                    Message resetMessage = MessageConverter<ResetSessionCommand>.Instance.ConvertToBasicMessage(resetCmd, request.Version);
                    var correState = new ServerCorrelationState(CorrelationAction.ReplaceMessage)
                    {
                        InnerMessage = resetMessage
                    };
                    WcfSecurityLogManager.TraceInformation("Send Reset command to client");
                    return correState;
                }

                throw new FaultException("Unknown secure message received by server");
            }
            finally
            {
                request = null; //This message is processed, it can be dropped now.
            }
        }


        private void StartCleanupTask()
        {
            TimeSpan cleanupInterval = TimeSpan.FromMinutes(5);
            m_cleanupTimer = new Timer(Cleanup, null, cleanupInterval, cleanupInterval);
        }
        #endregion private methodes
    }
}
