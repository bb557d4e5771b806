using Sharp.Interfaces;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Entities
{
    /// <summary>
    /// The addresses, security and certificate of the web host (implemented by <see cref="WebAppConfig"/>).
    /// </summary>
    public interface IWebAppConfig
    {
        string CertificateThumbprint { get; }

        string PrimaryHostUrl { get; }

        string SecondaryHostUrl { get; }

        bool IsSecured { get; }

        uint PrimaryPort { get; }

        string PrimaryScheme { get; }

        uint SecondaryPort { get; }

        string SecondaryScheme { get; }

        ICertificateManager CertificateManager { get; }

        void Prefer();
    }
}
