using System;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Package
{
    /// <summary>
    /// Represents a request to pull a source from a location.
    /// </summary>
    public class InitiatePackagePullRequest : IRequest
    {
        /// <summary>
        /// Gets or sets the identifier of the package that must be pull.
        /// </summary>
        public Guid PackageId { get; set; }

        /// <summary>
        /// Gets or sets the location where the package must be stored.
        /// </summary>
        public string Uri { get; set; }
    }
}
