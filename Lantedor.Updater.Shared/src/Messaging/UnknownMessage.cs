using System;
using Lantedor.Updater.Shared.Messaging.Serialization;

namespace Lantedor.Updater.Shared.Messaging
{
    /// <summary>
    /// Message that could not be processed by the messaging system
    /// </summary>
    [Serializable]
    [MessageType(Id = 65535)]
    public sealed class UnknownMessage : UpdaterMessage
    {
        #region Properties

        /// <summary>
        /// Gets or sets the data of this message (the complete message without the header)
        /// </summary>
        public byte[] Data { get; set; }

        #endregion
    }
}
