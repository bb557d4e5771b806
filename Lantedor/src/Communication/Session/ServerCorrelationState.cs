using System;
using System.ServiceModel.Channels;

namespace Lantedor.Communication.Session
{
    /// <summary>
    /// Stores the necessary information about a message that is sent
    /// by the client to be able to correctly know the response was received
    /// ie: the action performed
    /// </summary>
    public class ServerCorrelationState : MessageCorrelationState
    {
        /// <summary>
        /// Action performed by the server when dispatching the service call
        /// </summary>
        public CorrelationAction Action { get; private set; }

        public ServerSession Session { get; set; }

        public ServerCorrelationState(CorrelationAction action)
        {
            Action = action;
        }
    }
}
