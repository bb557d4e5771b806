using System;

namespace Lantedor.Updater.Shared.Messaging.Service
{
    /// <summary>
    /// Base class for requests
    /// </summary>
    [Serializable]
    public abstract class MobileSharpRequest : MobileSharpMessage
    {
    }
}
