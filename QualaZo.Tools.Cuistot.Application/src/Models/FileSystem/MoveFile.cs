/*
 * Moves a single file and then checks that the source is gone. ExecuteAsync resolves the source,
 * destination and overwrite vectors, prefixes relative paths with the runner root path and refuses
 * to act when the source file is missing. It then sends a move request carrying the overwrite flag
 * through the mediator. Afterwards it compares full paths: if they differ and the source still
 * exists, it deletes the destination copy and fails, so the file is not left in both places.
 * Exceptions of type InstructionException pass through unchanged, and any other exception is
 * wrapped.
 */
using MediatR;
using System;
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Exceptions;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Application.Requests.IO.File;
using QualaZo.Tools.Cuistot.Application.Interfaces;

namespace QualaZo.Tools.Cuistot.Application.Models.FileSystem
{
    /// <summary>
    /// This instruction moves a file.
    /// </summary>
    public class MoveFile : BaseInstruction
    {
        /// <summary>
        /// Every file request below, from the existence checks to the cleanup delete, goes through
        /// this mediator.
        /// </summary>
        private readonly IMediator m_mediator;

        /// <summary>
        /// The current source path of the file to move.
        /// </summary>
        [StringVectorConstraint(0, 255)]
        [VectorSpec(description: "The path of the source directory to move.", name: "Source", mandatory: false)]
        public IVariableVector<string> Source { get; }

        /// <summary>
        /// The destination path of the file to move.
        /// </summary>
        [StringVectorConstraint(0, 255)]
        [VectorSpec(description: "The destination path of the file to move.", name: "Destination", mandatory: false)]
        public IVariableVector<string> Destination { get; }

        /// <summary>
        /// A bool that represent if an existing file of the same name at destination should be overwritten.
        /// </summary>
        [VectorSpec(description: "A bool that represent if an existing file of the same name at destination should be overwritten.", defaultValue:"true", name: "Overwrite")]
        public IVariableVector<bool> Overwrite { get; }


        /// <summary>
        /// Constructor
        /// </summary>
        public MoveFile(
            int entityId,
            string description,
            IVariableVector<string> source,
            IVariableVector<string> destination,
            IVariableVector<bool> overwrite,
             IMediator mediator)
            : base(entityId, description)
        {
            // The vectors are stored as given and resolved only inside ExecuteAsync.
            m_mediator = mediator;
            Source = source;
            Destination = destination;
            Overwrite = overwrite;
        }

        /// <inheritdoc />
        public override Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            // Returns an already completed task; the source's existence and the outcome of the
            // move are checked only during execution.
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            string sourcePath = await Source.GetValueAsync(executionContext).ConfigureAwait(false);
            string destinationPath = await Destination.GetValueAsync(executionContext).ConfigureAwait(false);
            // Overwrite is resolved like the paths, defaults to "true" through its attribute, and
            // is passed unchanged to the move request.
            bool overwrite = await Overwrite.GetValueAsync(executionContext).ConfigureAwait(false);

            if (!System.IO.Path.IsPathRooted(sourcePath))
            {
                sourcePath = System.IO.Path.Combine(executionContext.GetRunnerRootPath(), sourcePath);
                executionContext.Trace($"The {nameof(Source)} path is relative. Path was appended with runner root path. It is now {sourcePath}.");
            }

            if (!System.IO.Path.IsPathRooted(destinationPath))
            {
                destinationPath = System.IO.Path.Combine(executionContext.GetRunnerRootPath(), destinationPath);
                executionContext.Trace($"The {nameof(Destination)} path is relative. Path was appended with runner root path. It is now {destinationPath}.");
            }

            // A missing source fails before any move is attempted, and the warning shows the
            // resolved path.
            var fileExistsArgs = new FileExistsRequest { Path = sourcePath };
            if (!await m_mediator.Send(fileExistsArgs).ConfigureAwait(false))
            {
                executionContext.Warning($"Source path '{sourcePath}' does not exist.");
                throw new InstructionRuntimeException("Source path does not exist.");
            }

            try
            {
                executionContext.Trace($"File '{sourcePath}' will be moved to '{destinationPath}'.");
                var fileMoveArgs = new FileMoveRequest { Source = sourcePath, Destination = destinationPath, Overwrite = overwrite};
                await m_mediator.Send(fileMoveArgs).ConfigureAwait(false);

                //Validate that the source file is moved.
                StringComparison pathComparison = System.IO.Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                // GetFullPath normalizes both paths, and case is ignored only where the directory
                // separator is a backslash. There, "C:\a\x.txt" and "c:\A\X.TXT" count as the same
                // path, so a source still present after being moved onto itself is not treated as
                // a failure.
                bool samePath = string.Equals(System.IO.Path.GetFullPath(sourcePath), System.IO.Path.GetFullPath(destinationPath), pathComparison);
                fileExistsArgs = new FileExistsRequest { Path = sourcePath };
                // If the paths differ and the source still exists, the move left the source
                // behind.
                if (!samePath && await m_mediator.Send(fileExistsArgs).ConfigureAwait(false))
                {
                    // Any copy at the destination is deleted before failing, so only the source
                    // remains.
                    fileExistsArgs = new FileExistsRequest { Path = destinationPath };
                    if (await m_mediator.Send(fileExistsArgs).ConfigureAwait(false))
                    {
                        var fileDeleteArgs = new FileDeleteRequest { Path = destinationPath};
                        await m_mediator.Send(fileDeleteArgs).ConfigureAwait(false);
                    }

                    throw new InstructionRuntimeException("Could not delete source file after move, file may be locked.");
                }
            }
            catch (InstructionException)
            {
                // Exceptions of type InstructionException leave unchanged; the generic catch below
                // wraps only other exceptions.
                throw;
            }
            catch (Exception exception)
            {
                // Any other failure, including one from the move or the cleanup delete, becomes
                // "File move Failure." with the original exception inside.
                throw new InstructionRuntimeException("File move Failure.", exception);
            }
        }
    }
}
