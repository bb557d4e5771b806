/*
 * Contract for chunked uploads keyed by a transfer identifier: create one with its size on disk,
 * add byte chunks at offsets, mark it done, delete it, or clean up against a list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Infrastructure
{
    public interface IPackageUploadService
    {
        /// <summary>
        /// The offset places each chunk in the upload, and the call returns a double.
        /// </summary>
        Task<double> AddChunkAsync(Guid packageTransferId, long offset, byte[] data);
        Task CleanupUploads(IEnumerable<Guid> listOfUploadsToKeep);
        Task<string> CreateUploadAsync(Guid packageTransferId, long sizeOnDisk);
        Task DeleteUploadAsync(Guid packageTransferId);
        Task<string> UploadDoneAsync(Guid packageTransferId);
    }
}
