using System;
using System.Collections.Generic;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Package
{
    /// <summary>
    /// Represents a request to cleanup any package transfers.
    /// </summary>
    public class CleanupPackageTransferRequest : IRequest
    {
        /// <summary>
        /// List of package transfer ids, packages no longer referenced
        /// will be removed.
        /// </summary>
        public List<Guid> PackageTransferIds { get; set; }
    }
}
