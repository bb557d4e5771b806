/*
 * Contract for starting a package download from a URI and cancelling it later by the same package
 * identifier.
 */
using System;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Infrastructure
{
    public interface IPackageDownloadService
    {
        Task InitiateDownloadAsync(Guid packageId, string uri);
        Task CancelDownloadAsync(Guid packageId);
    }
}
