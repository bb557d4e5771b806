using System;
using QualaZo.Tools.Cuistot.Domain.Models;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Package
{
    /// <summary>
    /// Represents a request to initiate push of a specified file for a given package.
    /// </summary>
    public class InitiatePackagePushRequest : IRequest<PackageTransferModel>
    {

        /// <summary>
        /// Gets or sets the identifier of the encapsulating package.
        /// </summary>
        public Guid PackageId { get; set; }

        /// <summary>
        /// Gets or sets the size in bytes of the package being pushed.
        /// </summary>
        public long Size { get; set; }

        /// <summary>
        /// Gets or sets the original file name of the package.
        /// </summary>
        public string OriginalFileName { get; set; }
    }
}
