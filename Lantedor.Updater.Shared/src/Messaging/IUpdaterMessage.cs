using System.Xml.Serialization;
using Lantedor.Updater.Shared.Net;

namespace Lantedor.Updater.Shared.Messaging
{
    /// <summary>
    /// Describes a message that updater uses to communicate.
    /// </summary>
    public interface IUpdaterMessage : IXmlSerializable
    {
        /// <summary>
        /// Identifies the sender of a message or the target of the message upon reception.
        /// </summary>
        IEndpoint Endpoint { get; set; }

        /// <summary>
        /// Indicates that a message is scheduled for offline processing.
        /// </summary>
        bool IsOffline { get; set; }

        /// <summary>
        /// Indicates that an implementation supports offline processing.
        /// </summary>
        bool CanBeOffline { get; }
    }
}
