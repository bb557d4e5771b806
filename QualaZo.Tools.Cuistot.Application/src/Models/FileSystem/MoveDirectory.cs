/*
 * Moves a directory from a source path to a destination path while an instruction runs.
 * ExecuteAsync resolves both path vectors against the execution context and prefixes relative
 * paths with the runner root path. It then sends each file-system step through the mediator as a
 * request object: a check that the source exists, a lookup of the destination's parent, creation
 * of that parent if needed, and finally the move itself. A missing source stops the run before
 * anything is created, and a failed move is reported as an InstructionRuntimeException that
 * carries the original exception.
 */
using MediatR;
using System;
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Exceptions;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Application.Requests.IO.Directory;
using QualaZo.Tools.Cuistot.Application.Interfaces;

namespace QualaZo.Tools.Cuistot.Application.Models.FileSystem
{
    /// <summary>
    /// This instruction moves a directory.
    /// </summary>
    public class MoveDirectory : BaseInstruction
    {
        /// <summary>
        /// Every directory query and change below is sent as a request through this mediator.
        /// </summary>
        private readonly IMediator m_mediator;

        /// <summary>
        /// The current source path of the directory to move.
        /// </summary>
        [StringVectorConstraint(0, 255)]
        [VectorSpec(description: "The path of the source directory to move.", name: "Source", mandatory: false)]
        public IVariableVector<string> Source { get; }

        /// <summary>
        /// The destination path of the directory to move.
        /// </summary>
        [StringVectorConstraint(0, 255)]
        [VectorSpec(description: "The destination path of the directory to move.", name: "Destination", mandatory: false)]
        public IVariableVector<string> Destination { get; }

        /// <summary>
        /// Constructor
        /// </summary>
        public MoveDirectory(
            int entityId,
            string description,
            IVariableVector<string> sourcePath,
            IVariableVector<string> destinationPath,
             IMediator mediator)
            : base(entityId, description)
        {
            // The vectors are kept unresolved here; their values are read only when ExecuteAsync
            // runs against an execution context.
            m_mediator = mediator;
            Source = sourcePath;
            Destination = destinationPath;
        }

        /// <inheritdoc />
        public override Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            // No checks run ahead of execution: an already completed task is returned, so every
            // validation happens inside ExecuteAsync.
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            // Both values are read before any path handling, so a failure resolving either vector
            // stops the instruction before the file system is queried.
            string resolvedSourcePath = await Source.GetValueAsync(executionContext).ConfigureAwait(false);
            string resolvedDestinationPath = await Destination.GetValueAsync(executionContext).ConfigureAwait(false);

            // A relative source is combined with the runner root, so "in/data" with root
            // "/srv/run" becomes "/srv/run/in/data"; a rooted path is used as given.
            if (!System.IO.Path.IsPathRooted(resolvedSourcePath))
            {
                resolvedSourcePath = System.IO.Path.Combine(executionContext.GetRunnerRootPath(), resolvedSourcePath);
                executionContext.Trace($"The {nameof(Source)} path is relative. Path was appended with runner root path. It is now {resolvedSourcePath}.");
            }

            if (!System.IO.Path.IsPathRooted(resolvedDestinationPath))
            {
                resolvedDestinationPath = System.IO.Path.Combine(executionContext.GetRunnerRootPath(), resolvedDestinationPath);
                executionContext.Trace($"The {nameof(Destination)} path is relative. Path was appended with runner root path. It is now {resolvedDestinationPath}.");
            }

            // The source is checked before the destination is prepared, so a missing source leaves
            // no newly created parent directory behind.
            var directoryExistsArgs = new DirectoryExistsRequest { Path = resolvedSourcePath };
            if (!await m_mediator.Send(directoryExistsArgs).ConfigureAwait(false))
            {
                executionContext.Warning($"Source path '{resolvedSourcePath}' does not exist.");
                throw new InstructionRuntimeException("Source path does not exist.");
            }

            // Only the destination's parent is ensured, not the destination itself. For
            // "/srv/run/out/archive" the parent "/srv/run/out" is checked and created if absent,
            // and the move then produces "archive" inside it.
            var directoryGetParentArgs = new DirectoryGetParentRequest { Path = resolvedDestinationPath };
            string destinationParent = await m_mediator.Send(directoryGetParentArgs).ConfigureAwait(false);

            var destinationDirectoryExistsArgs = new DirectoryExistsRequest { Path = destinationParent };
            if (!await m_mediator.Send(destinationDirectoryExistsArgs).ConfigureAwait(false))
            {
                executionContext.Warning($"Destination path's parent '{destinationParent}' does not exist. Attempt to create destination directory.");
                var directoryCreateArgs = new DirectoryCreateRequest { Path = destinationParent };
                await m_mediator.Send(directoryCreateArgs).ConfigureAwait(false);
            }

            // Only the move is wrapped; a failure in the parent lookup or parent creation above
            // propagates unwrapped.
            try
            {
                executionContext.Trace($"Directory '{resolvedSourcePath}' will be moved to '{resolvedDestinationPath}'.");
                var directoryMoveArgs = new DirectoryMoveRequest { Source = resolvedSourcePath, Destination = resolvedDestinationPath};
                await m_mediator.Send(directoryMoveArgs).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                throw new InstructionRuntimeException("Directory move Failure.", exception);
            }
        }
    }
}
