namespace Lantedor.Updater.Shared.Messaging.Serialization
{
    public sealed class MessageHeader
    {
        #region Properties

        /// <summary>
        /// Length of the message
        /// </summary>
        public int Length { get; set; }

        /// <summary>
        /// Version of the serializer used 
        /// </summary>
        public int SerializerVersion { get; set; }

        /// <summary>
        /// Type of message
        /// </summary>
        public int Type { get; set; }

        #endregion
    }
}
