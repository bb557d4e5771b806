/*
 * Ensures a file exists at the resolved path. A relative path is joined to the runner root, and
 * the mediator is asked whether the file exists. A create request is sent only when it does not,
 * so an existing file is left as it is, with no trace written.
 */
using System.IO;
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Application.Requests.IO.File;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Models.FileSystem
{
    public class CreateFile : BaseInstruction
    {
        private readonly IMediator m_mediator;

        [StringVectorConstraint(0, 255)]
        [VectorSpec("The current path of the file to create.", nameof(Path), false)]
        public IVariableVector<string> Path { get; }

        public CreateFile(int entityId,
            string description,
            IVariableVector<string> path,
            IMediator mediator)
            : base(entityId, description)
        {
            m_mediator = mediator;

            Path = path;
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

            // System.IO.Path is written out in full because the Path property of this class
            // shadows it.
            if (!System.IO.Path.IsPathRooted(path))
            {
                // For example, "tmp\marker.txt" under a runner root of "C:\runner" becomes
                // "C:\runner\tmp\marker.txt".
                path = System.IO.Path.Combine(executionContext.GetRunnerRootPath(), path);
                executionContext.Trace($"The {nameof(Path)} path is relative. Path was appended with runner root path. It is now {path}.");
            }

            if (!await m_mediator.Send(new FileExistsRequest {Path = path}).ConfigureAwait(false))
            {
                executionContext.Trace($"Path '{path}' does not exist and will be created.");

                // Exceptions from the create request are not caught, so they reach the caller
                // unwrapped.
                await m_mediator.Send(new FileCreateRequest {Path = path}).ConfigureAwait(false);
                executionContext.Trace($"The file '{path}' now exists.");
            }
        }
    }
}
