namespace Lantedor.LicensePlateManagement.Protocol.Common.Models
{
    /// <summary>
    /// <see cref="IServerInformation"/>
    /// </summary>
    public class ServerInformation : IServerInformation
    {
        /// <summary>
        /// <see cref="IServerInformation.Uri"/>
        /// </summary>
        public string Uri { get; set; }

        /// <summary>
        /// <see cref="IServerInformation.CertificateThumbprint"/>
        /// </summary>
        public string CertificateThumbprint { get; set; }
    }
}
