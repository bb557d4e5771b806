using System;

namespace Lantedor.Updater.Shared.Messaging.Service
{
    /// <summary>
    /// Request to Deactivate Timeout
    /// </summary>
    [Serializable]
    [MessageType(Id = 8224)]
    public sealed class DeactivateTimeoutMessage : MobileSharpMessage
    {
    }
}
