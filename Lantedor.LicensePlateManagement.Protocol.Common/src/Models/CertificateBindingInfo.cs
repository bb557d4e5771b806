using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Models
{
    /// <summary>
    /// Provides the ability to bind a certificate to the respective port.
    /// </summary>
    public class CertificateBindingInfo
    {
        /// <summary>
        /// The port where the protocol server listen to connections.
        /// </summary>
        public ushort ProtocolServerPort { get; }

        /// <summary>
        /// Thumbprint associated with the certificate.
        /// </summary>
        public string ServerCertificateThumbprint { get; }

        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="serverCertificateThumbprint">Thumbprint associated with the certificate.</param>
        /// <param name="protocolServerPort">The port where the protocol server is listening on.</param>
        public CertificateBindingInfo(string serverCertificateThumbprint, ushort protocolServerPort)
        {
            Guard.CheckForEmptyString(serverCertificateThumbprint, nameof(serverCertificateThumbprint));
            Guard.CheckForValidPortNumber(protocolServerPort, nameof(protocolServerPort));

            ServerCertificateThumbprint = serverCertificateThumbprint;
            ProtocolServerPort = protocolServerPort;
        }
    }
}
