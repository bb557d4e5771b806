using System;

namespace Lantedor.Updater.Shared.Messaging.Service
{
    /// <summary>
    /// Base class for messages of the protocol
    /// </summary>
    [Serializable]
    public abstract class MobileSharpMessage : UpdaterMessage
    {
    }
}
