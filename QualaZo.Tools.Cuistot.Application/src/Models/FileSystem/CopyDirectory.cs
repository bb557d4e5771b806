/*
 * Copies a directory as a recipe instruction. ExecuteAsync resolves the four vectors against the
 * execution context and anchors relative source and destination paths at the runner root. It then
 * checks that the source directory exists and sends a single copy request through the mediator.
 * The existence check and the copy are both done by mediator handlers, so this class only builds
 * requests from resolved values. CheckupAsync does nothing, so nothing is validated before
 * execution.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Exceptions;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Application.Requests.IO.Directory;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Models.FileSystem
{
    [InstructionSpec("CopyDirectory", "This instruction copy a directory.")]
    public class CopyDirectory : BaseInstruction
    {
        private readonly IMediator m_mediator;

        [VectorSpec("Enable copying the sub directories", true, "true", false, nameof(CopySubDirectories))]
        public IVariableVector<bool> CopySubDirectories { get; }

        [StringVectorConstraint(0, 255)]
        [VectorSpec("The destination path of the directory to copy.", nameof(Destination), false)]
        public IVariableVector<string> Destination { get; }

        [VectorSpec("A bool that represent whether or not the destination files should be overwritten", true, "false", false, nameof(Overwrite))]
        public IVariableVector<bool> Overwrite { get; }

        [StringVectorConstraint(0, 255)]
        [VectorSpec("The path of the source directory to copy.", nameof(Source), false)]
        public IVariableVector<string> Source { get; }

        /// <summary>
        /// Stores the vectors unresolved. Their values are read only when ExecuteAsync runs, so one
        /// instance can yield different paths in different execution contexts.
        /// </summary>
        public CopyDirectory(int entityId,
            string description,
            IVariableVector<string> sourcePath,
            IVariableVector<string> destinationPath,
            IVariableVector<bool> copySubDirectories,
            IVariableVector<bool> overwrite,
            IMediator mediator)
            : base(entityId, description)
        {
            m_mediator = mediator;

            Source = sourcePath;
            Destination = destinationPath;
            CopySubDirectories = copySubDirectories;
            Overwrite = overwrite;
        }

        /// <inheritdoc />
        public override Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            // All four values are resolved before any path work, so a failure resolving any of
            // them stops the instruction before the file system is touched.
            string source = await Source.GetValueAsync(executionContext).ConfigureAwait(false);
            string destination = await Destination.GetValueAsync(executionContext).ConfigureAwait(false);
            bool copySubDirectories = await CopySubDirectories.GetValueAsync(executionContext).ConfigureAwait(false);
            bool overwrite = await Overwrite.GetValueAsync(executionContext).ConfigureAwait(false);

            // Relative paths are joined to the runner root with Path.Combine. For example,
            // "data\in" under a root of "C:\runner" becomes "C:\runner\data\in". An empty source
            // also fails IsPathRooted and resolves to the runner root itself.
            if (!Path.IsPathRooted(source))
            {
                source = Path.Combine(executionContext.GetRunnerRootPath(), source);
                executionContext.Trace($"The {nameof(Source)} path is relative. Path was appended with runner root path. It is now {source}.");
            }

            if (!Path.IsPathRooted(destination))
            {
                destination = Path.Combine(executionContext.GetRunnerRootPath(), destination);
                executionContext.Trace($"The {nameof(Destination)} path is relative. Path was appended with runner root path. It is now {destination}.");
            }

            // The missing-source throw sits outside the try block below, so it surfaces as its own
            // InstructionRuntimeException, after a warning, instead of being wrapped as a copy
            // failure.
            if (!await m_mediator.Send(new DirectoryExistsRequest {Path = source}).ConfigureAwait(false))
            {
                executionContext.Warning($"Source path '{source}' does not exist.");
                throw new InstructionRuntimeException("Source path does not exist.");
            }

            try
            {
                executionContext.Trace($"Directory '{source}' will be copied to '{destination}'.");

                // Subdirectory and overwrite choices are forwarded as resolved. Any exception from
                // this request is rewrapped below, with the original kept as the inner exception.
                await m_mediator.Send(new DirectoryCopyRequest {SourceDirName = source, DestDirName = destination, CopySubDirs = copySubDirectories, Overwrite = overwrite}).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw new InstructionRuntimeException("Directory copy Failure.", ex);
            }
        }
    }
}
