using System.ServiceModel.Channels;

namespace Lantedor.Communication.Session
{
    /// <summary>
    /// Correlation object stored when SecureMessage was sent to server
    /// </summary>
    public class ClientCorrelationState : MessageCorrelationState
    {
    }
}
