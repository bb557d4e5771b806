namespace Lantedor.LicensePlateManagement.Protocol.Common
{
    /// <summary>
    /// Place for some constants that should be common to client and server.
    /// </summary>
    public class Resources
    {
        /// <summary>
        /// Unit id header name.
        /// </summary>
        public const string UnitIdHeaderName = "UnitId";

        /// <summary>
        /// IV header name.
        /// </summary>
        public const string InitializationVectorHeaderName = "IV";

        /// <summary>
        /// Message header name.
        /// </summary>
        public const string PayloadHeaderName = "Payload";

        /// <summary>
        /// Serial number name.
        /// </summary>
        public const string SerialNumberHeaderName = "SerialNumber";

        /// <summary>
        /// Json content type.
        /// </summary>
        public const string JsonContentType = "application/json";

        /// <summary>
        /// Unspecified IpV4 address.
        /// </summary>
        public const string UnspecifiedIpv4Address = "0.0.0.0";

        /// <summary>
        /// Unspecified IpV6 address.
        /// </summary>
        public const string UnspecifiedIpv6Address = "[::]";
        
        /// <summary>
        /// Header containing the thumbprint used by the client when binding the certificate.
        /// </summary>
        public const string CertThumbprintHeaderName = "ClientCertificateThumbprint";

        /// <summary>
        /// Header containing the priority used when queuing messages.
        /// </summary>
        public const string PriorityHeaderName = "Priority";

        /// <summary>
        /// Represents a priority queue.
        /// </summary>
        public const int ReadsPriorityQueueId = 2;

        /// <summary>
        /// Represents a secondary priority queue.
        /// </summary>
        public const int KeepAlivePriorityQueueId = 1;
    }
}
