using System;

namespace Lantedor.Updater.Shared.Messaging.Service
{
    /// <summary>
    /// Notify the server that this host is being updated.
    /// </summary>
    [Serializable]
    [MessageType(Id = 8208)]
    public sealed class UpdatePingNotification : MobileSharpMessage
    {
    }
}
