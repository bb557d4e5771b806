using System;
using Microsoft.Azure.Devices.Client;
using Lantedor.LicensePlateManagement.Logger;
using Sharp.Interfaces;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.UploadToCloud
{
    /// <summary>
    /// Provides an <see cref="IAuthenticationMethod"/> so transports do not have to care about acquiring the authentication key of deviceId.
    /// </summary>
    internal class AuthenticationMethodProvider : IAuthenticationMethodProvider
    {
        /// <summary>
        /// Gets the thumbprint of the certificate used once <see cref="GetAuthenticationMethod"/> is called. Null when certificate is not yet acquired.
        /// </summary>
        public string CertificateThumbprint { get; private set; }

        /// <summary>
        /// Gets the id of the device used once <see cref="GetAuthenticationMethod"/> is called. Null when certificate is not yet acquired.
        /// </summary>
        public string DeviceId { get; private set; }

        private readonly ICertificateManager m_certificateManager;
        private readonly IDeviceIdProvider m_deviceIdProvider;
        private readonly ILogClient m_logClient;
        private const string SourceName = "UploadToCloudExtension";

        public AuthenticationMethodProvider(IDeviceIdProvider deviceIdProvider, ILogClient logClient, ICertificateManager certificateManager)
        {
            if (logClient == null)
            {
                throw new ArgumentNullException(nameof(logClient));
            }

            m_deviceIdProvider = deviceIdProvider;
            m_logClient = logClient;
            m_certificateManager = certificateManager;
        }

        /// <inheritdoc/>
        public IAuthenticationMethod GetAuthenticationMethod()
        {
            var deviceId = m_deviceIdProvider.GetDeviceId();
            DeviceId = deviceId;
            if (deviceId == null)
            {
                m_logClient.LogError(SourceName, "No deviceId found.");
                return null;
            }

            // Certificate must have the deviceId as the subject (the Common Name (CN) in the Distinguished Name (DN); CN=DEVICEID)
            var certificate = m_certificateManager.GetCertificateBySubjectName(deviceId);
            if (certificate == null)
            {
                m_logClient.LogError(SourceName, $"No certificate found with subject '{deviceId}'.");
                m_logClient.LogDebug(SourceName, $"Here is the PowerShell command to generate the certificate (as admin):{Environment.NewLine}{GetCommandForCertificateGeneration(deviceId)}");
                return null;
            }
            CertificateThumbprint = certificate.Thumbprint;
            m_logClient.LogInformation(SourceName, $"Certificate for device '{deviceId}' has thumbprint '{CertificateThumbprint}'");
            return new DeviceAuthenticationWithX509Certificate(deviceId, certificate);
        }

        /// <summary>
        /// Gets the command to run in powershell (admin) to generate the proper certificate.
        /// </summary>
        private static string GetCommandForCertificateGeneration(string deviceId)
        {
            return $"New-SelfSignedCertificate -CertStoreLocation Cert:\\LocalMachine\\My -Subject {deviceId} -TextExtension @(\"2.5.29.37={{text}}1.3.6.1.5.5.7.3.2\") -HashAlgorithm SHA512 -NotAfter (Get-Date).AddYears(20)";
        }
    }
}
