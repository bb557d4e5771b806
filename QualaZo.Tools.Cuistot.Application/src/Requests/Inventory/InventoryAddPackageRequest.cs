using System;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Inventory
{
    using QualaZo.Tools.Cuistot.Domain.Models;

    /// <summary>
    /// Request to add a package manifest to the cache for inventory purposes.
    /// </summary>
    public class InventoryAddPackageRequest : IRequest
    {
        /// <summary>
        /// The manifest of the package.
        /// </summary>
        public PackageManifestModel Manifest { get; set; }

        /// <summary>
        /// The last update of the package.
        /// </summary>
        public DateTimeOffset LastUpdate { get; set; }

        /// <summary>
        /// The identifier of the package.
        /// </summary>
        public Guid PackageReferenceId { get; set; }
    }
}
