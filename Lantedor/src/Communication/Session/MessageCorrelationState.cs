using System.ServiceModel.Channels;

namespace Lantedor.Communication.Session
{
    /// <summary>
    /// Stores the necessary information about a message that is sent
    /// by the client to be able to correctly know the response was received
    /// ie: the action performed
    /// </summary>
    public abstract class MessageCorrelationState
    {
        /// <summary>
        /// InnerMessage for the correlation process
        /// </summary>
        public Message InnerMessage { get; set; }
    }
}
