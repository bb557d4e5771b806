using System;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Package
{
    /// <summary>
    /// Request to cleanup a package's folder and files.
    /// </summary>
    public class CleanupPackageRequest : IRequest
    {
        /// <summary>
        /// Identifier of the package to delete.
        /// </summary>
        public Guid PackageId { get; set; }
    }
}
