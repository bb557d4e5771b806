using AutoMapper;
using QualaZo.Tools.Cuistot.Application.Infrastructure;
using QualaZo.Tools.Cuistot.Common.Logging;
using QualaZo.Tools.Cuistot.Domain.Models;
using QualaZo.Tools.Cuistot.Domain.ValueObjects;
using QualaZo.Tools.Cuistot.Infrastructure.Gpack.Models;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Infrastructure.Gpack.Services
{
	/// <summary>
	/// Keeps the inventory of installed packages in a JSON file at <see cref="Configuration.PackageCachePath"/>.
	/// One entry per package name: a newer execution of a package replaces its entry.
	/// </summary>
	public class PackageInventoryService : IPackageInventoryService
	{
		private static readonly SemaphoreSlim s_fileLock = new SemaphoreSlim(1, 1);

		private readonly Configuration m_configuration;
		private readonly IMapper m_mapper;
		private readonly ILog m_log;

		public PackageInventoryService(IOptions<Configuration> configuration, IMapper mapper, ILogger logger)
		{
			m_configuration = configuration.Value;
			m_mapper = mapper;
			m_log = logger.GetLog(nameof(PackageInventoryService));
		}

		/// <inheritdoc />
		public async Task<PackageInventoryCacheModel> GetPackageInventoryAsync()
		{
			await s_fileLock.WaitAsync().ConfigureAwait(false);
			try
			{
				return m_mapper.Map<PackageInventoryCacheModel>(Load());
			}
			finally
			{
				s_fileLock.Release();
			}
		}

		/// <inheritdoc />
		public async Task AddItemAsync(PackageInventoryModel item)
		{
			await s_fileLock.WaitAsync().ConfigureAwait(false);
			try
			{
				var cache = Load();
				cache.Packages.RemoveAll(p => string.Equals(p.PackageName, item.PackageName, StringComparison.OrdinalIgnoreCase));
				cache.Packages.Add(m_mapper.Map<PackageInventoryEntity>(item));
				cache.LastUpdate = item.LastUpdate;
				cache.Version++;

				var directory = Path.GetDirectoryName(Path.GetFullPath(m_configuration.PackageCachePath));
				Directory.CreateDirectory(directory);
				File.WriteAllText(m_configuration.PackageCachePath, JsonConvert.SerializeObject(cache, Formatting.Indented));
				m_log.Trace($"Package '{item.PackageName}' version '{item.PackageVersion}' added to the inventory.");
			}
			finally
			{
				s_fileLock.Release();
			}
		}

		/// <inheritdoc />
		public async Task<bool> HasDependenciesNeededAsync(Dictionary<string, string> dependencies)
		{
			if (dependencies == null || dependencies.Count == 0)
			{
				return true;
			}

			var inventory = await GetPackageInventoryAsync().ConfigureAwait(false);
			foreach (var dependency in dependencies)
			{
				var installed = inventory.Packages.FirstOrDefault(p => string.Equals(p.PackageName, dependency.Key, StringComparison.OrdinalIgnoreCase));
				if (installed == null || !IsSameOrNewer(installed.PackageVersion, dependency.Value))
				{
					m_log.Warning($"Dependency '{dependency.Key}' version '{dependency.Value}' is not installed.");
					return false;
				}
			}

			return true;
		}

		private static bool IsSameOrNewer(string installedVersion, string neededVersion)
		{
			if (string.IsNullOrWhiteSpace(neededVersion))
			{
				return true;
			}

			if (Version.TryParse(installedVersion, out var installed) && Version.TryParse(neededVersion, out var needed))
			{
				return installed >= needed;
			}

			return string.Equals(installedVersion, neededVersion, StringComparison.OrdinalIgnoreCase);
		}

		private PackageInventoryCacheEntity Load()
		{
			if (string.IsNullOrWhiteSpace(m_configuration.PackageCachePath) || !File.Exists(m_configuration.PackageCachePath))
			{
				return new PackageInventoryCacheEntity();
			}

			return JsonConvert.DeserializeObject<PackageInventoryCacheEntity>(File.ReadAllText(m_configuration.PackageCachePath))
				?? new PackageInventoryCacheEntity();
		}
	}
}
