using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;
using Lantedor.LicensePlateManagement.Protocol.Common.Wrappers;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Factories.Impl
{
    /// <summary>
    /// Implementation of  the IDerSequenceFactory interface.
    /// </summary>
    public class DerSequenceFactory : IDerSequenceFactory
    {
        private const string LocalHostName = "localhost";
        private const string LocalIpV4 = "127.0.0.1";
        private const string LocalIpV6 = "::1";
        private readonly IDnsWrapper m_dns;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="dnsWrapper">An instance of 'IDnsWrapper'.</param>
        public DerSequenceFactory(IDnsWrapper dnsWrapper)
        {
            Guard.CheckForNullArgument(dnsWrapper, nameof(dnsWrapper));

            m_dns = dnsWrapper;
        }

        /// <summary>
        /// Create an instance of the DerSequence class.
        /// </summary>
        /// <returns>An instance of the DerSequence class.</returns>
        public DerSequence Create()
        {
            return new DerSequence(GetSubjectAlternativeExtensions());
        }

        /// <summary>
        /// Generate subject alternative extensions.
        /// </summary>
        /// <returns>An array of SubjectAlternative extensions.</returns>
        private Asn1Encodable[] GetSubjectAlternativeExtensions()
        {
            var subjectNames = new List<GeneralName>
            {
                new GeneralName(GeneralName.DnsName, LocalHostName),
                new GeneralName(GeneralName.IPAddress, LocalIpV4),
                new GeneralName(GeneralName.IPAddress, LocalIpV6),
                new GeneralName(GeneralName.DnsName, m_dns.GetHostName())
            };
            
            IEnumerable<GeneralName> subjectIpAddresses = m_dns.GetAllIpAddresses()
                .Where(IsValidIPAddressForSubjectName)
                .Select(ip => new GeneralName(GeneralName.IPAddress, ip.ToString()));

            subjectNames.AddRange(subjectIpAddresses);

            return subjectNames.Cast<Asn1Encodable>().ToArray();
        }

        /// <summary>
        /// Determines if a IP is valid for being part of the subject name.
        /// </summary>
        /// <param name="ipAddress">The Ip address to be verified.</param>
        /// <returns><see langword="true"/> if the Ip address is valid for being part of the subject name, <see langword="false"/> otherwise.</returns>
        private static bool IsValidIPAddressForSubjectName(IPAddress ipAddress)
        {
            // IPv6 link-local address are supported by BouncyCastle but not .NET HttpListener.
            // Simply supporting DNS hostname in subject names will prevent a hidden issue where machines will have a IPv6 link-local address that uses a '%' character
            bool isIPv6NonLinkLocalAddress = (ipAddress.AddressFamily == AddressFamily.InterNetworkV6) && !ipAddress.ToString().Contains("%");

            return isIPv6NonLinkLocalAddress || (ipAddress.AddressFamily == AddressFamily.InterNetwork);
        }
    }
}
