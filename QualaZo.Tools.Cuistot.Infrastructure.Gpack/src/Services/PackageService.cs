/*
 * Turns package IDs into per-package folders under the configured storage path and works on the
 * manifests inside them through the manifest service and the mediator's file requests.
 * ExpandPackageArchiveAsync extracts an archive into that folder, stores the IsExpanded flag in
 * the saved manifest and publishes a verification notification. Later calls see the flag and only
 * map the stored manifest. CleanupPackagesAsync loads each folder's manifest and asks for its
 * payloads to be cleaned. RetrieveRecipe reads and parses a recipe file from the same folder, and
 * GetPackageBaseFullPath builds that folder path for all three.
 */
using AutoMapper;
using QualaZo.Tools.Cuistot.Application.Infrastructure;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Notifications.Package;
using QualaZo.Tools.Cuistot.Application.Requests.IO.Directory;
using QualaZo.Tools.Cuistot.Application.Requests.IO.File;
using QualaZo.Tools.Cuistot.Common.BasicProviders;
using QualaZo.Tools.Cuistot.Common.Enumerations;
using QualaZo.Tools.Cuistot.Common.Exceptions;
using QualaZo.Tools.Cuistot.Common.Logging;
using QualaZo.Tools.Cuistot.Domain.Enumerations;
using QualaZo.Tools.Cuistot.Domain.Infrastructure;
using QualaZo.Tools.Cuistot.Domain.Models;
using QualaZo.Tools.Cuistot.Domain.ValueObjects;
using QualaZo.Tools.Cuistot.Infrastructure.Gpack.Constants;
using QualaZo.Tools.Cuistot.Infrastructure.Gpack.Interfaces;
using QualaZo.Tools.Cuistot.Infrastructure.Gpack.Models;
using MediatR;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Infrastructure.Gpack.Services
{
	/// <inheritdoc/>
	public class PackageService : IPackageService
	{
		/// <summary>
		/// Supplies PackageStoragePath for the folder paths and the ExtractZombieFiles switch used
		/// during expansion.
		/// </summary>
		private readonly Configuration m_configuration;
		private readonly IDateTimeProvider m_dateTimeProvider;
		private readonly IMapper m_mapper;
		private readonly IMediator m_mediator;
		private readonly IPackageManifestService m_packageManifestService;
		private readonly IPackageRecipeParserService m_parser;
		private readonly ILog m_log;

		/// <summary>
		/// Creates a new instance of <see cref="PackageService"/>.
		/// </summary>
		/// <param name="mediator">Inject the interface implementing <see cref="IMediator"/> interface.</param>
		/// <param name="mapper">Inject the interface implementing <see cref="IMapper"/> interface.</param>
		/// <param name="configuration">The module configuration.</param>
		/// <param name="logger">The logger to use.</param>
		/// <param name="dateTimeProvider">The date time provider.</param>
		/// <param name="packageManifestService">The <see cref="IPackageManifestService"/> implementation.</param>
		/// <param name="parser">The package recipe parser.</param>
		public PackageService(
			IMediator mediator, IMapper mapper, IOptions<Configuration> configuration, ILogger logger, IDateTimeProvider dateTimeProvider,
			IPackageManifestService packageManifestService, IPackageRecipeParserService parser)
		{
			m_mediator = mediator;
			m_mapper = mapper;
			// The options value is read once here and kept for the service's lifetime.
			m_configuration = configuration.Value;
			m_dateTimeProvider = dateTimeProvider;
			m_packageManifestService = packageManifestService;
			m_parser = parser;
			m_log = logger.GetLog(nameof(PackageService));
		}

		/// <inheritdoc />
		public async Task CleanupPackagesAsync(IEnumerable<Guid> packages, CancellationToken cancellationToken = default)
		{
			// Clean up each package on a per-package basis so that a problem with one doesn't impact any others.
			foreach (var package in packages)
			{
				// Load the manifest and ask it to clean itself up.
				var packageBaseFullPath = GetPackageBaseFullPath(package);
				m_log.Trace($"Loading package '{package}' manifest.");

				// A FileNotFoundException, taken to mean there is no manifest, is only traced. Any
				// other exception is logged as a warning. Neither one stops the loop.
				try
				{
					var manifest = await m_packageManifestService
						.GetPackageManifest(packageBaseFullPath, cancellationToken)
						.ConfigureAwait(false);

					// Cleanup needs the loaded manifest, so it runs only if loading succeeded.
					await m_packageManifestService
						.CleanupPayloadsAsync(manifest, packageBaseFullPath, cancellationToken)
						.ConfigureAwait(false);
				}
				catch (FileNotFoundException)
				{
					// Nothing to do, just carry on.
					m_log.Trace($"Manifest {packageBaseFullPath} is not there, carry on.");
				}
				catch (Exception e)
				{
					m_log.Warning($"Could not clean up package {package}. {e}");
				}
			}
		}

		/// <inheritdoc />
		public async Task<PackageManifestModel> ExpandPackageArchiveAsync(string sourcePath, Guid packageId, CancellationToken cancellationToken = default)
		{
			// This path already ends in a separator. It is both the extraction target and the base
			// path set on the returned model.
			var extractionPath = GetPackageBaseFullPath(packageId);
			m_log.Trace($"Evaluating expanding tasks for package '{packageId}'...");

			// Creates the package folder when it is missing, so extraction and the later manifest
			// save have a destination.
			if (!await m_mediator
					.Send(new DirectoryExistsRequest { Path = extractionPath }, cancellationToken)
					.ConfigureAwait(false))
			{
				await m_mediator
					.Send(new DirectoryCreateRequest { Path = extractionPath }, cancellationToken)
					.ConfigureAwait(false);
			}

			// Stays null when no archive exists at sourcePath, which makes the code read the
			// manifest from the folder instead.
			PackageManifestEntity? manifest = null;

			if (await m_mediator
					.Send(new FileExistsRequest() { Path = sourcePath }, cancellationToken)
					.ConfigureAwait(false))
			{
				// Expanding its contents from the archive.
				m_log.Trace($"Expanding package '{packageId}' from source archive '{sourcePath}'.");
				manifest = await m_packageManifestService
					.ExtractPackageAsync(sourcePackageArchivePath: sourcePath, extractionPath, cancellationToken)
					.ConfigureAwait(false);
			}

			// Covers both a missing archive and an extraction that returned no manifest. In both
			// cases the manifest is read from the folder, for example one left by an earlier
			// expansion.
			if (manifest == null)
			{
				// Retrieve it from the directory.
				m_log.Trace($"Loading package '{packageId}' manifest.");
				manifest = await m_packageManifestService
					.GetPackageManifest(extractionPath, cancellationToken)
					.ConfigureAwait(false);
			}

			// An already expanded package returns here. No recipes or payloads are extracted again
			// and no notification is published, so the notification goes out once per expansion.
			if (manifest.IsExpanded)
			{
				m_log.Trace($"Package '{packageId}' is expanded.");
				return GetMappedManifestModel(manifest, extractionPath);
			}

			// Extract recipes
			m_packageManifestService.ExtractRecipes(manifest, extractionPath);

			// Extract payloads
			m_packageManifestService.ExtractPayloads(manifest, extractionPath);

			// Extract all hidden items.
			if (m_configuration.ExtractZombieFiles)
			{
				// Runs only when the configuration enables it. Recipes and payloads are extracted
				// either way.
				m_packageManifestService.ExtractZombieFiles(manifest, extractionPath);
			}

			// Persist that the manifest was expanded to the directory.
			manifest.IsExpanded = true;
			// If an extraction step above throws, this save is never reached. The flag is then not
			// persisted from here, and a later call goes through extraction again.
			await m_packageManifestService
				.SavePackageManifest(
					extractionPath,
					manifest,
					cancellationToken)
				.ConfigureAwait(false);

			// Publish package verified event.
			await m_mediator.Publish(
					new PackageVerifiedNotification
					{
						EntityId = packageId,
						TimeStampUtc = m_dateTimeProvider.UtcNow,
						Description = manifest.PackageDescription,
						Name = manifest.PackageName,
						Version = manifest.PackageVersion
					},
					cancellationToken)
				.ConfigureAwait(false);
			// The notification is published after the save. It carries the manifest's name,
			// version and description, stamped with the provider's UTC time.
			m_log.Trace($"Package '{packageId}' is expanded.");

			return GetMappedManifestModel(manifest, extractionPath);
		}

		/// <inheritdoc />
		public async Task<IInstructionSection> RetrieveRecipe(
			Guid packageId,
			RecipeType type,
			CancellationToken cancellationToken = default)
		{
			var packageBaseFullPath = GetPackageBaseFullPath(packageId);
			// The file name is the enum value's name plus ".recipe" inside the package folder.
			// With storage at /data/pkgs, a value named Setup would resolve to
			// /data/pkgs/<id>/Setup.recipe.
			var recipeUri = Path.Combine(packageBaseFullPath, $"{type}.recipe");
			var recipeExists = await m_mediator
				.Send(new FileExistsRequest { Path = recipeUri }, cancellationToken)
				.ConfigureAwait(false);
			if (!recipeExists)
			{
				// A missing recipe becomes an EntityNotFound API error instead of a file
				// exception.
				throw new ApiErrorException(
					ApiErrorType.EntityNotFound, $"Recipe '{type}' was not found for package '{packageId}'.");
			}

			var recipeContent = await m_mediator
				.Send(new FileReadAllTextRequest { Path = recipeUri }, cancellationToken)
				.ConfigureAwait(false);

			// The whole file is read as text and parsed in one call. Parse errors come from the
			// parser and are not caught here.
			return m_parser.ParseFromText(
				recipeContent);
		}

		/// <summary>
		/// Builds &lt;PackageStoragePath&gt;/&lt;packageId&gt; with the Guid in its default
		/// hyphenated form, resolves it to an absolute path and ensures a trailing separator. For
		/// example, storage "pkgs" with current directory /srv gives "/srv/pkgs/&lt;guid&gt;/".
		/// </summary>
		private string GetPackageBaseFullPath(Guid packageId)
		{
			var packageBasePath = Path.Combine(m_configuration.PackageStoragePath, $"{packageId}");
			packageBasePath = Path.GetFullPath(packageBasePath);

			// The combined path ends with the Guid, so a separator is normally appended here. The
			// check avoids doubling it.
			if (!packageBasePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				packageBasePath += Path.DirectorySeparatorChar;
			}

			return packageBasePath;
		}

		/// <summary>
		/// Maps the entity with AutoMapper, then fills the base path, root path, archive path and
		/// archive name. These come from the package folder and the manifest's name and version,
		/// through PackageManifestConstants.
		/// </summary>
		private PackageManifestModel GetMappedManifestModel(PackageManifestEntity entity, string packageBaseFullPath)
		{
			var model = m_mapper.Map<PackageManifestModel>(entity);
			model.PackageBasePath = packageBaseFullPath;
			model.PackageRootPath = PackageManifestConstants.GetPackageRootBase(packageBaseFullPath);
			model.PackageArchivePath = PackageManifestConstants.GetArchivePath(
				entity.PackageName, entity.PackageVersion, packageBaseFullPath);
			model.PackageArchiveName = PackageManifestConstants.GetArchiveName(entity.PackageName, entity.PackageVersion);

			return model;
		}
	}
}
