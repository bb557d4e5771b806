using System;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Package
{
    /// <summary>
    /// Represents a request to cancel the pushing of a package.
    /// </summary>
    public class CancelPackagePushRequest : IRequest
    {
        /// <summary>
        /// Gets or sets the unique token representing the current push transfer session.
        /// </summary>
        public Guid PackageTransferId { get; set; }
    }
}
