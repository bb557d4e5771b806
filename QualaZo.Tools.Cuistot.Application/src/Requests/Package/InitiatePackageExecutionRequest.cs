using System;
using QualaZo.Tools.Cuistot.Domain.Models;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Package
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to execute a package.
    /// </summary>
    public class InitiatePackageExecutionRequest : IRequest<PackageExecutionModel>
    {
        /// <summary>
        /// Identifier of the package to execute.
        /// </summary>
        public Guid PackageId { get; set; }
    }
}
