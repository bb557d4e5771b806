using System;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Package
{
    /// <summary>
    /// Represents a request to push a chunk of a package.
    /// </summary>
    public class ApplyChunkPackagePushRequest : IRequest
    {
        /// <summary>
        /// Gets or sets the unique token representing the current push transfer session.
        /// </summary>
        public Guid PackageTransferId { get; set; }

        /// <summary>
        /// Gets or sets the binary data of the package to apply.
        /// </summary>
        public byte[] Data { get; set; }

        /// <summary>
        /// Gets or sets the offset, in bytes, indicating where the data should be uploaded from.
        /// </summary>
        public long Offset { get; set; }
    }
}
