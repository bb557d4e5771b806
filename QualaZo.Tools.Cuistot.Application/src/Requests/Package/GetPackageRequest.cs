using System;
using QualaZo.Tools.Cuistot.Domain.Models;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Package
{
    /// <summary>
    /// Represents a request to get package for a given identifier.
    /// </summary>
    public class GetPackageRequest : IRequest<PackageModel>
    {
        /// <summary>
        /// Gets or sets the identifier of the package.
        /// </summary>
        public Guid PackageId { get; set; }
    }
}
