#region

using Lantedor.Updater.Shared.Enumerations;

using System;
using System.Diagnostics.CodeAnalysis;


#endregion

namespace Lantedor.Updater.Shared.Messaging.Provider
{
    /// <summary>
    /// Update Provider messages are sent between modules of Update Provider.
    /// </summary>
    [Serializable]
    public abstract class UpdateProviderMessage : UpdaterMessage
    {
        protected UpdateProviderMessage()
        {
        }
    }
}
