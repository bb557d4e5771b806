using System;
using QualaZo.Tools.Cuistot.Domain.Models;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Package
{
    /// <summary>
    /// Represents a request to expand a package and return a <see cref="PackageManifestModel"/>.
    /// </summary>
    public class ExpandPackageRequest : IRequest<PackageManifestModel>
    {
        /// <summary>
        /// Gets or sets the identifier of the package that must be expanded.
        /// </summary>
        public Guid PackageId { get; set; }

        /// <summary>
        /// Gets or sets the location where the expanded package should be local.
        /// </summary>
        public string LocalUri { get; set; }
    }
}
