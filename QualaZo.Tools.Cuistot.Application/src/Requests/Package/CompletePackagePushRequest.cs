using System;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Package
{
    /// <summary>
    /// Represents a request to push a completion request for a package.
    /// </summary>
    public class CompletePackagePushRequest : IRequest
    {
        /// <summary>
        /// Gets or sets the unique token representing the current push transfer session.
        /// </summary>
        public Guid PackageTransferId { get; set; }
    }
}
