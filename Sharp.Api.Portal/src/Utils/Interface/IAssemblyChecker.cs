using System.Security.Cryptography.X509Certificates;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Utils.Interface
{
    /// <summary>
    /// Tells whether an assembly signed with a certificate is kept in the list of checked assemblies.
    /// </summary>
    public interface IAssemblyChecker
    {
        bool ShouldBeRetained(X509Certificate certificate);
    }
}
