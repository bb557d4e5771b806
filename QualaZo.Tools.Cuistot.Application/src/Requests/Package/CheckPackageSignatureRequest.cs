using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Package
{
    /// <summary>
    /// Request to get a <see cref="bool"/> indicating if the provided package file signature is good.
    /// </summary>
    public class CheckPackageSignatureRequest : IRequest<bool>
    {
        /// <summary>
        /// Location of the file to verify.
        /// </summary>
        public string PackageArchiveUri { get; set; }

        /// <summary>
        /// Expected name of the file.
        /// </summary>
        public string PackageArchiveOriginalName { get; set; }
    }
}
