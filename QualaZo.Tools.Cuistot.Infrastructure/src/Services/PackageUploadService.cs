/*
 * Manages the files that receive pushed package uploads, with one '<transferId>.upload' file per
 * transfer in the configured upload folder. CreateUploadAsync makes the folder if needed and
 * creates the file with the expected size. AddChunkAsync writes each chunk at its offset and
 * returns a progress percentage. UploadDoneAsync only returns the path, DeleteUploadAsync removes
 * one file, and CleanupUploads deletes the files of transfers missing from a keep list. Directory
 * and file operations go through mediator requests, and chunk writes also require the transfer's
 * repository record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using QualaZo.Tools.Cuistot.Application.Infrastructure;
using QualaZo.Tools.Cuistot.Application.Repositories;
using QualaZo.Tools.Cuistot.Application.Requests.IO.Directory;
using QualaZo.Tools.Cuistot.Application.Requests.IO.File;
using QualaZo.Tools.Cuistot.Common.Logging;
using QualaZo.Tools.Cuistot.Domain.ValueObjects;

using MediatR;

using Microsoft.Extensions.Options;

namespace QualaZo.Tools.Cuistot.Infrastructure.Services
{
	public class PackageUploadService : IPackageUploadService
	{
		private readonly Configuration m_configuration;
		private readonly ILog m_log;
		private readonly IMediator m_mediator;
		private readonly IPackageTransferRepository m_packageTransferRepository;

		public PackageUploadService(
			ILogger factory,
			IMediator mediator,
			IOptions<Configuration> configuration,
			IPackageTransferRepository packageTransferRepository)
		{
			m_log = factory.GetLog(nameof(PackageUploadService));
			m_mediator = mediator;
			m_configuration = configuration.Value;
			m_packageTransferRepository = packageTransferRepository;
		}

		public async Task<double> AddChunkAsync(Guid packageTransferId, long offset, byte[] data)
		{
			// The repository record gates every write. If a transfer has no record, the chunk
			// fails with FileNotFoundException even when its file is still on disk.
			var packageTransfer = await m_packageTransferRepository.GetPackageTransferAsync(packageTransferId);
			if (packageTransfer == null)
			{
				throw new FileNotFoundException("Failed to add chunk, file was deleted.");
			}

			// The stream is disposed at the end of each call, so every chunk reopens the file.
			using (var streamWriter = await GetPackageFileStream(packageTransferId).ConfigureAwait(false))
			{
				// Writing at an absolute offset lets chunks arrive in any order. A resent chunk
				// simply overwrites the same bytes.
				streamWriter.Seek(offset, SeekOrigin.Begin);

				await streamWriter.WriteAsync(data, 0, data.Length).ConfigureAwait(false);

				// Progress uses the chunk's start offset over the current file length, so the
				// chunk just written is not counted. For example, offset 7,500,000 in a
				// 10,000,000-byte file gives 75.0, whatever the chunk size.
				var currentProgressPercentage = offset * 100.0 / streamWriter.Length;
				m_log.Trace($"Adding chunk of {data.Length} bytes to package transfer '{packageTransferId}' at offset {offset}. The approximate progress is: {currentProgressPercentage:F1} %.");

				return currentProgressPercentage;
			}
		}

		public async Task CleanupUploads(IEnumerable<Guid> listOfUploadsToKeep)
		{
			var uploadDirectoryExists = await
				m_mediator.Send(
					new DirectoryExistsRequest { Path = m_configuration.PackageUploadTransferPath });
			if (!uploadDirectoryExists)
			{
				m_log.Information($"There is no upload folder '{m_configuration.PackageUploadTransferPath}' to clean.");
				return;
			}
			var uploadFiles = await
				m_mediator.Send(
					new DirectoryGetFilesRequest
					{
						Path = m_configuration.PackageUploadTransferPath,
						SearchPattern = "*.upload"
					});

			// The keep list is materialized once, so the caller's sequence is not re-enumerated
			// for each file. Each lookup is a linear search.
			var keepList = listOfUploadsToKeep.ToList();
			foreach (var uploadFile in uploadFiles)
			{
				// Upload file names must be GUIDs. Any other '*.upload' name makes Guid.Parse
				// throw FormatException, which ends the sweep and leaves the remaining files
				// alone.
				var packageId = Guid.Parse(Path.GetFileNameWithoutExtension(uploadFile));

				if (!keepList.Contains(packageId))
				{
					m_log.Information($"Deleting lingering upload file for packageTransferId: \"{packageId}\".");
					// The delete path is rebuilt from the parsed id, so it points at the same file
					// the listing returned.
					await m_mediator.Send(
						new FileDeleteRequest
						{
							Path = GetPackageFilePath(packageId),
							IgnoreIfNotExist = false
						});
				}
			}
		}

		public async Task<string> CreateUploadAsync(Guid packageTransferId, long sizeOnDisk)
		{
			var packageFilePath = GetPackageFilePath(packageTransferId);

			m_log.Information($"Starting upload for package transfer '{packageTransferId}'. Expected size: '{sizeOnDisk}' bytes.");

			var uploadDirectoryExists = await
				m_mediator.Send(
					new DirectoryExistsRequest { Path = m_configuration.PackageUploadTransferPath })
				.ConfigureAwait(false);
			// The folder is ensured before the file request, so the file is created inside an
			// existing directory.
			if (!uploadDirectoryExists)
			{
				m_log.Trace($"Creating the following upload directory: {m_configuration.PackageUploadTransferPath}.");
				await m_mediator.Send(
					new DirectoryCreateRequest { Path = m_configuration.PackageUploadTransferPath })
				.ConfigureAwait(false);
			}

			// The expected size is passed as AllocateSpace. The returned path is the same one
			// every later call rebuilds from the id.
			await
				m_mediator.Send(
					new FileCreateRequest
					{
						Path = packageFilePath,
						AllocateSpace = sizeOnDisk
					})
				.ConfigureAwait(false);

			return packageFilePath;
		}

		public async Task DeleteUploadAsync(Guid packageTransferId)
		{
			var packageFilePath = GetPackageFilePath(packageTransferId);
			m_log.Information($"Deleting upload for packageTransferId: \"{packageTransferId}\". Package upload was '{packageFilePath}'.");
			// Deletion is keyed only on the id; the transfer's repository record is left
			// untouched.
			await m_mediator.Send(
				new FileDeleteRequest
				{
					Path = packageFilePath,
					IgnoreIfNotExist = true
				})
			.ConfigureAwait(false);
		}

		/// <summary>
		/// Performs no file operation. It only logs and returns, as an already completed task, the
		/// path CreateUploadAsync returned for this id.
		/// </summary>
		public Task<string> UploadDoneAsync(Guid packageTransferId)
		{
			var packageFilePath = GetPackageFilePath(packageTransferId);

			m_log.Information($"Upload done for packageTransferId: \"{packageTransferId}\". Package upload path is '{packageFilePath}'.");

			return Task.FromResult(packageFilePath);
		}

		/// <summary>
		/// Every method derives the file location here, so a transfer id always maps to the same
		/// path. The Guid's default hyphenated form is also what Guid.Parse reads back in
		/// CleanupUploads.
		/// </summary>
		private string GetPackageFilePath(Guid packageTransferId)
		{
			return Path.Combine(m_configuration.PackageUploadTransferPath, $"{packageTransferId}.upload");
		}

		/// <summary>
		/// The stream comes from a mediator request. The caller owns it and must dispose it, as
		/// AddChunkAsync does with using.
		/// </summary>
		private async Task<FileStream> GetPackageFileStream(Guid packageTransferId)
		{
			var packageFilePath = GetPackageFilePath(packageTransferId);

			return await m_mediator.Send(
				new FileStreamRequest { Path = packageFilePath })
			.ConfigureAwait(false);
		}
	}
}
