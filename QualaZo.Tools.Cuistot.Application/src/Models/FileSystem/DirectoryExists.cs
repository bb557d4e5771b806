/*
 * Reports whether a directory exists as a bool output. ExecuteAsync resolves the path and joins a
 * relative one to the runner root. It asks the mediator whether the directory exists, traces the
 * answer and hands it to ApplyOutputValueAsync. A missing directory is an ordinary false result
 * here, not an exception.
 */
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Application.Requests.IO.Directory;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Models.FileSystem
{
    public class DirectoryExists : BaseInstructionWithOutput<bool>
    {
        private readonly IMediator m_mediator;

        [VectorSpec("The output of the directory existence verification.", nameof(Output), false)]
        public override IVariableVector<bool> Output { get; }

        [StringVectorConstraint(0, 255)]
        [VectorSpec("The path of the directory we want to verify exists.", nameof(Path), false)]
        public IVariableVector<string> Path { get; }

        public DirectoryExists(int entityId,
            string description,
            IVariableVector<string> path,
            IVariableVector<bool> output,
            IMediator mediator)
            : base(entityId, description)
        {
            m_mediator = mediator;

            Path = path;
            Output = output;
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

            // For example, "cache" under a runner root of "C:\runner" is checked as
            // "C:\runner\cache".
            if (!System.IO.Path.IsPathRooted(path))
            {
                path = System.IO.Path.Combine(executionContext.GetRunnerRootPath(), path);
                executionContext.Trace($"The {nameof(Path)} path is relative. Path was appended with runner root path. It is now {path}.");
            }

            // The check runs on every execution, so the output reflects the file system at that
            // moment rather than at construction.
            bool output = await m_mediator.Send(new DirectoryExistsRequest {Path = path}).ConfigureAwait(false);
            string log = output ? "exists." : "do not exists.";
            executionContext.Trace($"The file '{path}' {log}");

            // The result is applied after tracing. If the existence request throws, this call is
            // never reached and no output value is applied.
            await ApplyOutputValueAsync(executionContext, output).ConfigureAwait(false);
        }
    }
}
