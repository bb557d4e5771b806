/*
 * Copies one file. ExecuteAsync resolves source, destination and overwrite from the execution
 * context and anchors relative paths at the runner root. It confirms through the mediator that the
 * source file exists, then sends one file copy request. CheckupAsync does nothing, so nothing is
 * validated ahead of execution.
 */
using System.IO;
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Exceptions;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Application.Requests.IO.File;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Models.FileSystem
{
    public class CopyFile : BaseInstruction
    {
        private readonly IMediator m_mediator;

        [StringVectorConstraint(0, 255)]
        [VectorSpec("The destination path of the file to copy.", nameof(Destination), false)]
        public IVariableVector<string> Destination { get; }

        [VectorSpec(" A bool that represent if an existing file of the same name at destination should be overwritten.", true, "true", false, nameof(Overwrite))]
        public IVariableVector<bool> Overwrite { get; }

        [StringVectorConstraint(0, 255)]
        [VectorSpec("The path of the source file to copy.", nameof(Source), false)]
        public IVariableVector<string> Source { get; }

        public CopyFile(int entityId,
            string description,
            IVariableVector<string> source,
            IVariableVector<string> destination,
            IVariableVector<bool> overwrite,
            IMediator mediator)
            : base(entityId, description)
        {
            m_mediator = mediator;

            Source = source;
            Destination = destination;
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
            // Values are resolved on each execution, not at construction, so the paths can differ
            // between runs of the same instance.
            string sourcePath = await Source.GetValueAsync(executionContext).ConfigureAwait(false);
            string destinationPath = await Destination.GetValueAsync(executionContext).ConfigureAwait(false);
            bool overwrite = await Overwrite.GetValueAsync(executionContext).ConfigureAwait(false);

            // A path that is not rooted is joined to the runner root. For example, "out\a.txt"
            // under "C:\runner" becomes "C:\runner\out\a.txt". A rooted path is used as given.
            if (!Path.IsPathRooted(sourcePath))
            {
                sourcePath = Path.Combine(executionContext.GetRunnerRootPath(), sourcePath);
                executionContext.Trace($"The {nameof(Source)} path is relative. Path was appended with runner root path. It is now {sourcePath}.");
            }

            if (!Path.IsPathRooted(destinationPath))
            {
                destinationPath = Path.Combine(executionContext.GetRunnerRootPath(), destinationPath);
                executionContext.Trace($"The {nameof(Destination)} path is relative. Path was appended with runner root path. It is now {destinationPath}.");
            }

            // A missing source logs a warning and fails the instruction with
            // InstructionRuntimeException before any copy is attempted.
            if (!await m_mediator.Send(new FileExistsRequest {Path = sourcePath}).ConfigureAwait(false))
            {
                executionContext.Warning($"Source path '{sourcePath}' does not exist.");
                throw new InstructionRuntimeException("Source path does not exist.");
            }

            executionContext.Trace($"File '{sourcePath}' will be copied to '{destinationPath}'.");

            // Overwrite is forwarded as resolved. Failures from this request are not caught here,
            // so they propagate with their own exception type rather than as an
            // InstructionRuntimeException.
            await m_mediator.Send(new FileCopyRequest {Source = sourcePath, Destination = destinationPath, Overwrite = overwrite}).ConfigureAwait(false);
        }
    }
}
