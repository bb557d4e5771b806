/*
 * Signs or verifies a named file whose content is read from a stream, reporting the outcome as a
 * boolean.
 */
using System.IO;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Infrastructure
{
    public interface IPackageSignatureService
    {
        Task<bool> SignAsync(string fileName, Stream stream);

        Task<bool> VerifyAsync(string fileName, Stream stream);
    }
}
