/*
 * Renames a directory and can also move it to another location under the same root. ExecuteAsync
 * resolves the current and new paths and prefixes relative ones with the runner root path. Before
 * touching anything it runs a chain of checks: the source must exist, the new path must not
 * already exist unless the rename only changes letter case on a backslash-separator system, the
 * temporary path (the normalized new path plus RenameTempSuffix) must be free, and both paths must
 * share the same root. The rename itself is two mediator move requests: first to the temporary
 * path, then to the new path.
 */
using MediatR;
using System;
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Exceptions;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Application.Requests.IO.Directory;
using QualaZo.Tools.Cuistot.Application.Requests.IO.File;
using QualaZo.Tools.Cuistot.Application.Interfaces;

namespace QualaZo.Tools.Cuistot.Application.Models.FileSystem
{
    /// <summary>
    /// This instruction renames a directory.
    /// </summary>
    public class RenameDirectory : BaseInstruction
    {
        /// <summary>
        /// Sends the normalize, existence and move requests.
        /// </summary>
        private readonly IMediator m_mediator;
        /// <summary>
        /// Appended to the normalized new path to build the intermediate name; for example,
        /// "/data/Logs" gives "/data/Logs__renameTemp__".
        /// </summary>
        public const string RenameTempSuffix = "__renameTemp__";

        /// <summary>
        /// The new path of the directory to rename.
        /// </summary>
        [StringVectorConstraint(0, 255)]
        [VectorSpec(description: "The new path of the directory to rename.", name: "NewPath", mandatory: false)]
        public IVariableVector<string> NewPath { get; }

        /// <summary>
        /// The current path of the directory to rename.
        /// </summary>
        [StringVectorConstraint(0, 255)]
        [VectorSpec(description: "The current path of the directory to rename.", name: "Path", mandatory: false)]
        public IVariableVector<string> Path { get; }

        /// <summary>
        /// Constructor
        /// </summary>
        public RenameDirectory(
            int entityId,
            string description,
            IVariableVector<string> path,
            IVariableVector<string> newPath,
             IMediator mediator)
            : base(entityId, description)
        {
            // The vectors stay unresolved until ExecuteAsync.
            m_mediator = mediator;
            Path = path;
            NewPath = newPath;
        }

        /// <inheritdoc />
        public override Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            // Nothing is checked ahead of execution; every check runs in ExecuteAsync.
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            string resolvedPath = await Path.GetValueAsync(executionContext).ConfigureAwait(false);
            string resolvedNewPath = await NewPath.GetValueAsync(executionContext).ConfigureAwait(false);

            if (!System.IO.Path.IsPathRooted(resolvedPath))
            {
                resolvedPath = System.IO.Path.Combine(executionContext.GetRunnerRootPath(), resolvedPath);
                executionContext.Trace($"The {nameof(Path)} path is relative. Path was appended with runner root path. It is now {resolvedPath}.");
            }

            if (!System.IO.Path.IsPathRooted(resolvedNewPath))
            {
                resolvedNewPath = System.IO.Path.Combine(executionContext.GetRunnerRootPath(), resolvedNewPath);
                executionContext.Trace($"The {nameof(NewPath)} path is relative. Path was appended with runner root Path. It is now {resolvedNewPath}.");
            }

            // The temporary path is built from the normalized form of the new path, while the
            // existence checks below use the resolved new path as it is.
            var fileNormalizeArgs = new FileNormalizePathRequest { Path = resolvedNewPath };
            string normalizedNewPath = await m_mediator.Send(fileNormalizeArgs).ConfigureAwait(false);
            string tempPath = normalizedNewPath + RenameTempSuffix;

            var directoryExistsArgs = new DirectoryExistsRequest { Path = resolvedPath };
            if (!await m_mediator.Send(directoryExistsArgs).ConfigureAwait(false))
            {
                executionContext.Warning($"Path '{resolvedPath}' does not exist.");
                throw new InstructionRuntimeException("Path does not exist.");
            }

            // True only on backslash-separator systems when the two paths differ in letter case
            // alone. For example, "C:\Data\logs" to "C:\Data\Logs" qualifies, so the check that
            // the new path is free is skipped for it.
            bool isCaseOnlyRename = System.IO.Path.DirectorySeparatorChar == '\\' && string.Equals(resolvedPath, resolvedNewPath, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(resolvedPath, resolvedNewPath, StringComparison.Ordinal);
            directoryExistsArgs = new DirectoryExistsRequest { Path = resolvedNewPath };
            if (!isCaseOnlyRename && await m_mediator.Send(directoryExistsArgs).ConfigureAwait(false))
            {
                executionContext.Warning($"New path '{resolvedNewPath}' already exist.");
                throw new InstructionRuntimeException("Path already exists.");
            }

            // The intermediate name must also be free, or the first move below would target an
            // existing directory.
            directoryExistsArgs = new DirectoryExistsRequest { Path = tempPath };
            if (await m_mediator.Send(directoryExistsArgs).ConfigureAwait(false))
            {
                executionContext.Warning($"Temporary path '{ tempPath }' already exist.");
                throw new InstructionRuntimeException("Path already exists.");
            }

            // Roots are compared with default string equality. "C:\a" and "D:\b" give "C:\" and
            // "D:\", so the rename is refused and the message suggests a copy followed by a
            // delete.
            if (!string.Equals(System.IO.Path.GetPathRoot(resolvedPath), System.IO.Path.GetPathRoot(resolvedNewPath)))
            {
                executionContext.Warning($"Path '{resolvedPath}' and new path '{resolvedNewPath}' are not on the same disk. Move operations cannot be performed across disks. Use CopyDirectory and DeleteDirectory instructions.");
                throw new InstructionRuntimeException("Path and new path are not on the same disk.");
            }

            // Going through the temporary name means the source and destination of each move
            // differ by more than letter case, which a case-only rename would not otherwise have.
            try
            {
                executionContext.Trace($"Directory is about to be renamed from '{resolvedPath}' to '{resolvedNewPath}.");
                var directoryMoveArgs = new DirectoryMoveRequest { Source = resolvedPath, Destination = tempPath };
                await m_mediator.Send(directoryMoveArgs).ConfigureAwait(false);
                directoryMoveArgs = new DirectoryMoveRequest { Source = tempPath, Destination = resolvedNewPath };
                await m_mediator.Send(directoryMoveArgs).ConfigureAwait(false);

                executionContext.Trace($"New path is '{resolvedNewPath}.");
            }
            catch (Exception exception)
            {
                // If the second move fails, the directory is left under the temporary name, and
                // the caller sees only this wrapped error.
                throw new InstructionRuntimeException("File move failure.", exception);
            }
        }
    }
}
