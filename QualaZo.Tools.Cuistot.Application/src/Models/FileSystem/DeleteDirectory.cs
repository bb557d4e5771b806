/*
 * Deletes a directory. ExecuteAsync resolves the path and the recursive flag and anchors a
 * relative path at the runner root. It fails if the directory does not exist; otherwise it sends
 * one delete request through the mediator. A missing directory is an error here, with a warning
 * logged before the InstructionRuntimeException is thrown.
 */
using System;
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
    public class DeleteDirectory : BaseInstruction
    {
        private readonly IMediator m_mediator;

        [StringVectorConstraint(0, 255)]
        [VectorSpec("The current path of the directory to delete.", nameof(Path), false)]
        public IVariableVector<string> Path { get; }

        [VectorSpec("A bool that represent whether or not the files inside the directory should be deleted recursively", true, "true", false, nameof(Recursive))]
        public IVariableVector<bool> Recursive { get; }

        public DeleteDirectory(int entityId,
            string description,
            IVariableVector<string> path,
            IVariableVector<bool> recursive,
            IMediator mediator)
            : base(entityId, description)
        {
            m_mediator = mediator;

            Path = path;
            Recursive = recursive;
        }

        /// <inheritdoc />
        public override Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            string path = await Path.GetValueAsync(executionContext).ConfigureAwait(false);
            // Both values are resolved before the existence check, so the recursive flag is read
            // even when the directory turns out to be missing.
            bool recursive = await Recursive.GetValueAsync(executionContext).ConfigureAwait(false);

            // Shadowing by the Path property forces the fully qualified System.IO.Path calls in
            // this block.
            if (!System.IO.Path.IsPathRooted(path))
            {
                path = System.IO.Path.Combine(executionContext.GetRunnerRootPath(), path);
                executionContext.Trace($"The {nameof(Path)} is relative. Path was appended with runner root path. It is now {path}.");
            }

            // The missing-path throw sits before the try block, so it is not rewrapped as a delete
            // failure.
            if (!await m_mediator.Send(new DirectoryExistsRequest {Path = path}).ConfigureAwait(false))
            {
                executionContext.Warning($"Path '{path}' does not exist.");
                throw new InstructionRuntimeException("Path does not exist.");
            }

            try
            {
                executionContext.Trace($"Directory '{path}' will be deleted.");

                // Recursive is forwarded as resolved. Any exception from this request becomes an
                // InstructionRuntimeException carrying the original as its inner exception.
                await m_mediator.Send(new DirectoryDeleteRequest {Path = path, Recursive = recursive}).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw new InstructionRuntimeException("Directory delete Failure.", ex);
            }
        }
    }
}
