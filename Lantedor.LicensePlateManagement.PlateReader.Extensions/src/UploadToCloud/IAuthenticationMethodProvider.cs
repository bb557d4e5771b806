using Microsoft.Azure.Devices.Client;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.UploadToCloud
{
    public interface IAuthenticationMethodProvider
    {
        /// <summary>
        /// Return authentication method to authenticate with Azure
        /// </summary>
        /// <returns></returns>
        IAuthenticationMethod GetAuthenticationMethod();

        /// <summary>
        /// Certificate thumbprint if using x509 authentication method. Else <c>null</c>
        /// </summary>
        string CertificateThumbprint { get; }

        string DeviceId { get; }
    }
}
