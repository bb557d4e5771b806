#region

using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Properties;

using System;
using System.Diagnostics.CodeAnalysis;

using GlobalResources = Lantedor.Updater.Shared.Resources.Strings;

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
