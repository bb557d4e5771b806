/*
 * Manages an unpacked package on disk around its manifest.json. ExtractPackageAsync puts
 * manifest.json from a source archive into the package base path unless it is already there, loads
 * it, and moves the archive into an archive folder under a path built from the package name and
 * version. ExtractPayloads, ExtractRecipes, ExtractZombieFiles and CleanupPayloadsAsync all work
 * from that moved archive, so ExtractPackageAsync has to run first. File and directory work goes
 * through MediatR requests, and reading archives goes through IZipOperationsService. Payload
 * Expanded flags change only in memory until SavePackageManifest writes the manifest back.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Requests.IO.Directory;
using QualaZo.Tools.Cuistot.Application.Requests.IO.File;
using QualaZo.Tools.Cuistot.Common.Logging;
using QualaZo.Tools.Cuistot.Infrastructure.Gpack.Constants;
using QualaZo.Tools.Cuistot.Infrastructure.Gpack.Helpers;
using QualaZo.Tools.Cuistot.Infrastructure.Gpack.Interfaces;
using QualaZo.Tools.Cuistot.Infrastructure.Gpack.Models;
using MediatR;
using Newtonsoft.Json;
namespace QualaZo.Tools.Cuistot.Infrastructure.Gpack.Services
{
    public class PackageManifestService : IPackageManifestService
    {
        #region Private Members

        /// <summary>
        /// Log obtained under the name "PackageService".
        /// </summary>
        private readonly ILog m_log;
        
        /// <summary>
        /// Carries every file and directory request in this class.
        /// </summary>
        private readonly IMediator m_mediator;
        
        /// <summary>
        /// Does all reads from package archives.
        /// </summary>
        private readonly IZipOperationsService m_zipOperationsService;

        #endregion


        
        #region Constructors

        public PackageManifestService(IMediator mediator, 
            ILogger logger,
            IZipOperationsService zipOperationsService)
        {
            m_mediator = mediator;
            m_zipOperationsService = zipOperationsService;
            m_log = logger.GetLog("PackageService");
        }

        #endregion



        #region Public Functions

        /// <inheritdoc />
        public async Task CleanupPayloadsAsync(PackageManifestEntity manifest,
            string packageBasePath,
            CancellationToken cancellationToken = default)
        {
            // Same name-and-version path that ExtractPackageAsync moved the archive to.
            var archiveFilePath = PackageManifestConstants.GetArchivePath(manifest.PackageName,
                manifest.PackageVersion,
                packageBasePath);

            m_log.Trace($"Removing archive '{archiveFilePath}'...");
            // IgnoreIfNotExist lets cleanup run again after the archive is already gone.
            await m_mediator.Send(new FileDeleteRequest
            {
                Path = archiveFilePath,
                IgnoreIfNotExist = true
            }, cancellationToken ).ConfigureAwait(false);


            // Only payloads both expanded at run time and marked for cleanup are deleted. Expanded
            // is not checked, so a payload that was never extracted still gets a delete request.
            var payloads = manifest.Payloads.Where(p => p.RunTimeExpand && p.RunTimeCleanup);
            foreach (var payload in payloads)
            {
                // Each payload is deleted as a whole tree at its relative path under
                // GetPackageRootBase(packageBasePath).
                var path = Path.Combine(PackageManifestConstants.GetPackageRootBase(packageBasePath), payload.Path);

                m_log.Trace($"Removing payload '{payload.Path}' from archive '{path}'...");

                await m_mediator.Send(new DirectoryDeleteRequest
                {
                    Path = path,
                    Recursive = true
                },cancellationToken).ConfigureAwait(false);
            }
        }


        /// <inheritdoc />
        public async Task<PackageManifestEntity> ExtractPackageAsync(string sourcePackageArchivePath, 
            string packageBasePath, CancellationToken cancellationToken = default)
        {
            m_log.Trace($"Extracting '{sourcePackageArchivePath}' to '{packageBasePath}'...");

            var manifestPath = Path.Combine(packageBasePath, "manifest.json");
            var manifestExists = await m_mediator.Send(new FileExistsRequest
            {
                Path = manifestPath
            }, cancellationToken).ConfigureAwait(false);
            // A manifest.json already in the base path is reused as it is, so its Expanded flags
            // survive a second extraction.
            if (manifestExists == false)
            {
                m_log.Trace($"Extracting manifest file from archive '{manifestPath}'...");
                m_zipOperationsService.ExtractSingleFile(sourcePackageArchivePath,
                    "manifest.json",
                    manifestPath, 
                    true);
            }

            // The manifest is read before the move because its name and version decide the archive
            // destination.
            var manifest = await this.GetPackageManifest(packageBasePath, cancellationToken).ConfigureAwait(false);

            var destinationPackageArchiveBasePath = PackageManifestConstants.GetArchiveBasePath(packageBasePath);
            
            var exists = await m_mediator.Send(new DirectoryExistsRequest
            {
                Path = destinationPackageArchiveBasePath
            }, cancellationToken).ConfigureAwait(false);
            // The archive folder is created first so the move has a target directory.
            if (exists == false)
            {
                await m_mediator.Send(new DirectoryCreateRequest
                {
                    Path = destinationPackageArchiveBasePath
                }, cancellationToken).ConfigureAwait(false);
            }

            m_log.Trace($"Moving package archive '{sourcePackageArchivePath}' to '{manifestPath}'...");
            // The archive is moved, not copied, so sourcePackageArchivePath no longer holds it
            // afterwards.
            await m_mediator.Send(new FileMoveRequest
            {
                Source = sourcePackageArchivePath,
                Destination = PackageManifestConstants.GetArchivePath(manifest.PackageName,
                    manifest.PackageVersion, 
                    packageBasePath)
            }, cancellationToken).ConfigureAwait(false);
            
            return manifest;
        }


        /// <inheritdoc />
        public void ExtractPayloads(PackageManifestEntity manifest, string packageBasePath)
        {
            var archivePath = PackageManifestConstants.GetArchivePath(manifest.PackageName,
                manifest.PackageVersion,
                packageBasePath);

            m_log.Trace($"Extracting payloads from archive '{archivePath}'...");
            
            // Payloads already marked Expanded are skipped, so calling this again extracts only
            // what is left.
            var payloads = manifest.Payloads.Where(p => p.RunTimeExpand && p.Expanded == false);
            foreach(var payload in payloads)
            {
                // Payload content sits under the "Root" folder of the archive and is written into
                // packageBasePath.
                var source = Path.Combine("Root", payload.Path);

                m_log.Trace($"Extracting payload '{payload.Path}' from archive '{source}' to '{packageBasePath}'...");
                m_zipOperationsService.ExtractAllDirectoryContent(archivePath, 
                    source, 
                    packageBasePath, 
                    true);
                
                // Set only after extraction returns; if extraction throws, the payload stays
                // unexpanded and the flag is not saved until SavePackageManifest runs.
                payload.Expanded = true;
            }
        }


        /// <inheritdoc />
        public void ExtractRecipes(PackageManifestEntity manifest, string packageBasePath)
        {
            var archivePath = PackageManifestConstants.GetArchivePath(manifest.PackageName,
                manifest.PackageVersion,
                packageBasePath);

            m_log.Trace($"Extracting recipe files from archive '{archivePath}'...");
            // Every archive entry whose name ends in ".recipe" is extracted into packageBasePath.
            m_zipOperationsService.ExtractAllFilesEndingWith(archivePath,
                ".recipe",
                packageBasePath,
                true);
        }


        /// <inheritdoc />
        public void ExtractZombieFiles(PackageManifestEntity manifest, string packageBasePath)
        {
            var archivePath = PackageManifestConstants.GetArchivePath(manifest.PackageName,
                manifest.PackageVersion,
                packageBasePath);

            m_log.Trace($"Extracting zombie files from archive '{archivePath}'...");
            // Zombie files are all archive entries outside manifest.json and the payload folders.
            // Every payload is excluded here, not only run-time ones. Each payload path is joined
            // to BaseRootPath, normalized and given a trailing separator, so payload "bin"
            // excludes entries under that "bin" folder but not a sibling file like "binaries.txt".
            var exclusions = new List<string> {"manifest.json"};
            exclusions.AddRange(manifest.Payloads.Select(p => m_zipOperationsService.NormalizeRelativePath(Path.Combine(PackageManifestConstants.BaseRootPath, p.Path)) + Path.DirectorySeparatorChar));

            m_zipOperationsService.ExtractAllFilesExceptStartingWith(archivePath,
                exclusions,
                packageBasePath,
                true);
        }


        /// <inheritdoc />
        public async Task<PackageManifestEntity> GetPackageManifest(string packageBasePath, 
            CancellationToken cancellationToken = default)
        {
            // No existence check here; the read request runs on whatever is at this path.
            var manifestPath = Path.Combine(packageBasePath, "manifest.json");

            var dictionary = new Dictionary<string, System.Type>
            {
                {"Payload", typeof(PackagePayloadEntity)},
                {"Manifest", typeof(PackageManifestEntity)}
            };
            // Built from the same name-to-type map as SavePackageManifest, so a saved manifest
            // reads back with the same settings.
            var settings = JsonHelpers.GetJsonSettings(dictionary);

            var manifestContent = await m_mediator.Send(new FileReadAllTextRequest
            {
                Path = manifestPath
            }, cancellationToken).ConfigureAwait(false);
            
            // The Expanded flags in the result are whatever the file last held.
            var manifest = JsonConvert.DeserializeObject<PackageManifestEntity>(manifestContent, settings);
                
            m_log.Trace($"... Loaded '{manifestPath}' file.");
            return manifest;
        }

        /// <inheritdoc />
        public async Task SavePackageManifest(string packageBasePath,
            PackageManifestEntity manifest,
            CancellationToken cancellationToken = default)
        {
            var manifestPath = Path.Combine(packageBasePath, "manifest.json");

            m_log.Trace($"Saving '{manifestPath}' file...");

            var dictionary = new Dictionary<string, System.Type>
            {
                {"Payload", typeof(PackagePayloadEntity)},
                {"Manifest", typeof(PackageManifestEntity)}
            };
            var settings = JsonHelpers.GetJsonSettings(dictionary);

            // Serialized with the shared settings, then reformatted by PrettyJson before writing.
            var content = JsonHelpers.PrettyJson(JsonConvert.SerializeObject(manifest, settings));
            // Append is false, so the whole file is replaced by the new content.
            await m_mediator.Send(new FileWriteRequest
            {
                Path = manifestPath,
                Append = false,
                Content = content
            }, cancellationToken).ConfigureAwait(false);
            
            m_log.Trace($"... saved '{manifestPath}' file.");
        }
        #endregion

    }
}
