using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using QualaZo.Tools.Cuistot.Application.Notifications.PackageTransfer;

namespace QualaZo.Tools.Cuistot.Infrastructure.Services
{
	/// <summary>
	/// The pull half: copies the package from its source (a file: or http(s): URI) into the download
	/// folder and publishes the PackagePull* notifications, whose handlers record the transfer.
	/// </summary>
	public partial class PackageDownloadService
	{
		private const int ChunkSize = 1024 * 1024;

		// One running pull per package; shared by every instance, as the service is transient.
		private static readonly ConcurrentDictionary<Guid, CancellationTokenSource> s_downloads =
			new ConcurrentDictionary<Guid, CancellationTokenSource>();

		public async Task InitiateDownloadAsync(Guid packageId, string uri)
		{
			var packageTransferId = Guid.NewGuid();
			var packageFilePath = GetPackageFilePath(packageId);
			var sourceUri = new Uri(uri, UriKind.Absolute);

			m_log.Information($"Starting pull of package '{packageId}' from '{uri}' to '{packageFilePath}'.");

			await m_mediator.Publish(new PackagePullInitiatedNotification
			{
				EntityId = packageTransferId,
				PackageId = packageId,
				TemporaryUri = packageFilePath,
				OriginalFileName = Path.GetFileName(sourceUri.LocalPath),
				TimeStampUtc = DateTimeOffset.UtcNow
			}).ConfigureAwait(false);

			using (var cancellation = new CancellationTokenSource())
			{
				s_downloads[packageId] = cancellation;
				try
				{
					Directory.CreateDirectory(m_configuration.PackageDownloadTransferPath);

					using (var httpClient = new HttpClient())
					using (var source = sourceUri.IsFile
						? File.OpenRead(sourceUri.LocalPath)
						: await httpClient.GetStreamAsync(sourceUri, cancellation.Token).ConfigureAwait(false))
					using (var target = File.Create(packageFilePath))
					{
						var length = sourceUri.IsFile ? source.Length : -1;
						var buffer = new byte[ChunkSize];
						int read;
						while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellation.Token).ConfigureAwait(false)) > 0)
						{
							await target.WriteAsync(buffer, 0, read, cancellation.Token).ConfigureAwait(false);

							if (length > 0)
							{
								await m_mediator.Publish(new PackagePullProgressedNotification
								{
									EntityId = packageTransferId,
									NewPercentage = target.Length * 100.0 / length,
									TimeStampUtc = DateTimeOffset.UtcNow
								}).ConfigureAwait(false);
							}
						}
					}

					m_log.Information($"Package '{packageId}' pulled to '{packageFilePath}'.");

					await m_mediator.Publish(new PackagePulledNotification
					{
						EntityId = packageTransferId,
						LocalUri = packageFilePath,
						TimeStampUtc = DateTimeOffset.UtcNow
					}).ConfigureAwait(false);
				}
				catch (Exception e)
				{
					m_log.Error($"Pull of package '{packageId}' from '{uri}' failed or was canceled: {e.Message}", e);

					if (File.Exists(packageFilePath))
					{
						File.Delete(packageFilePath);
					}

					await m_mediator.Publish(new PackagePullCanceledNotification
					{
						EntityId = packageTransferId,
						TimeStampUtc = DateTimeOffset.UtcNow
					}).ConfigureAwait(false);
				}
				finally
				{
					s_downloads.TryRemove(packageId, out _);
				}
			}
		}

		public Task CancelDownloadAsync(Guid packageId)
		{
			if (s_downloads.TryGetValue(packageId, out var cancellation))
			{
				m_log.Information($"Canceling pull of package '{packageId}'.");
				cancellation.Cancel();
			}

			return Task.CompletedTask;
		}
	}
}
