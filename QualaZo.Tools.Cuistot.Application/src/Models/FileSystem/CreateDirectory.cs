/*
 * Ensures a directory exists. ExecuteAsync resolves the path vector, anchors a relative path at
 * the runner root and asks the mediator whether the directory exists. It sends a create request
 * only when the directory does not exist, so running it against an existing directory changes
 * nothing.
 */
using System.IO;
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Application.Requests.IO.Directory;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Models.FileSystem
{
    public class CreateDirectory : BaseInstruction
    {
        private readonly IMediator m_mediator;

        [StringVectorConstraint(0, 255)]
        [VectorSpec("The current path of the directory to create.", nameof(Path), false)]
        public IVariableVector<string> Path { get; }

        public CreateDirectory(int entityId,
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

            // The property named Path hides the System.IO.Path class inside this type, which is
            // why the class is fully qualified here.
            if (!System.IO.Path.IsPathRooted(path))
            {
                path = System.IO.Path.Combine(executionContext.GetRunnerRootPath(), path);
                executionContext.Trace($"The {nameof(Path)} is relative. Path was appended with runner root path. It is now {path}.");
            }

            // Check then create: the create request is sent only when the existence check returns
            // false. No trace is written when the directory is already there.
            if (!await m_mediator.Send(new DirectoryExistsRequest {Path = path}).ConfigureAwait(false))
            {
                executionContext.Trace($"Path '{path}' does not exist and will be created.");

                await m_mediator.Send(new DirectoryCreateRequest {Path = path}).ConfigureAwait(false);
                executionContext.Trace($"The path '{path}' now exists.");
            }
        }
    }
}
