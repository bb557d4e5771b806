using System.Security.Cryptography.X509Certificates;
using Lantedor.LicensePlateManagement.Protocol.Client.Logger;
using Lantedor.LicensePlateManagement.Protocol.Client.Logger.Interfaces;
using Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning;
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net
{
    /// <summary>
    /// SecurityCenterClient Factory class
    /// </summary>
    public static class SecurityCenterClientFactory
    {
        private static bool s_isLoggerInitialized;

        /// <summary>
        /// Create an instance of the SecurityCenterClient
        /// </summary>
        /// <param name="configuration">LpmClientConfiguration</param>
        /// <param name="clientCertificate">X509Certificate2</param>
        /// <param name="loggerFactory">ILoggerFactory</param>
        /// <returns>ISecurityCenterClient</returns>
        public static ISecurityCenterClient CreateSecurityCenterClient(
            LpmClientConfiguration configuration,
            X509Certificate2 clientCertificate,
            ILoggerFactory loggerFactory)
        {
            Guard.CheckForNullArgument(configuration, nameof(configuration));
            Guard.CheckForNullArgument(clientCertificate, nameof(clientCertificate));
            Guard.CheckForNullArgument(loggerFactory, nameof(loggerFactory));

            InitializeLogger(loggerFactory);
            var lpmClientFactory = new LpmProtocolClients(configuration, clientCertificate);
            return new SecurityCenterClient(lpmClientFactory, configuration);
        }

        /// <summary>
        /// Set the <see cref="ILoggerFactory"/> that will be used by the SecurityCenterClient Factory.
        /// Note that the logger factory can only be set once.
        /// Any subsequent calls to InitializeLogger will simply be ignored.
        /// </summary>
        /// <param name="loggerFactory">The <see cref="ILoggerFactory"/> to use to create ILoggers.</param>
        public static void InitializeLogger(ILoggerFactory loggerFactory)
        {
            if (s_isLoggerInitialized)
                return;

            LoggerFactory.Initialize(loggerFactory);
            s_isLoggerInitialized = true;
        }
    }
}
