/*
 * Reads a text file and passes its whole content to the instruction's output. ExecuteAsync
 * resolves the path vector, prefixes a relative path with the runner root path and fails when the
 * file does not exist. Otherwise it sends a read-all-text request through the mediator and hands
 * the returned string to ApplyOutputValueAsync.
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
    /// This instruction gets the content of a text file and assigns it to a variable.
    /// </summary>
    public class ReadFile : BaseInstructionWithOutput<string>
    {
        /// <summary>
        /// Carries the existence request and the read request sent in ExecuteAsync.
        /// </summary>
        private readonly IMediator m_mediator;

        /// <inheritdoc />
        [VectorSpec(description: "The output of the file read.", name: "Output", mandatory: false)]
        public override IVariableVector<string> Output { get; }

        /// <summary>
        /// The current path of the file to read.
        /// </summary>
        [StringVectorConstraint(0, 255)]
        [VectorSpec(description: "The current path of the file to read.", name: "Path", mandatory: false)]
        public IVariableVector<string> Path { get; }

        /// <summary>
        /// Constructor
        /// </summary>
        public ReadFile(
            int entityId,
            string description,
            IVariableVector<string> path,
            IVariableVector<string> output,
             IMediator mediator)
            : base(entityId, description)
        {
            // The vectors are stored unresolved; the path is read only at execution.
            m_mediator = mediator;
            Path = path;
            Output = output;
        }

        /// <inheritdoc />
        public override Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            // Nothing is checked ahead of execution; the returned task is already complete.
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            string path = await Path.GetValueAsync(executionContext).ConfigureAwait(false);

            // For example, "logs/run.txt" with root "/srv/run" becomes "/srv/run/logs/run.txt",
            // and the trace records the combined path.
            if (!System.IO.Path.IsPathRooted(path))
            {
                path = System.IO.Path.Combine(executionContext.GetRunnerRootPath(), path);
                executionContext.Trace($"The {nameof(Path)} path is relative. Path was appended with runner root path. It is now {path}.");
            }

            // A missing file throws before the read, so ApplyOutputValueAsync is never called in
            // that case.
            var fileExistsArgs = new FileExistsRequest { Path = path };
            if (!await m_mediator.Send(fileExistsArgs).ConfigureAwait(false))
            {
                executionContext.Warning($"Path '{path}' of the file to read does not exis.");
                throw new InstructionRuntimeException("Path does not exist.");
            }

            // The read and the output assignment share one try block, so a failure in either is
            // reported as "File read Failure." with the original exception inside.
            try
            {
                executionContext.Trace($"File '{path}' will be read.");
                var fileReadAllTextArgs = new FileReadAllTextRequest { Path = path};
                string outputValue = await m_mediator.Send(fileReadAllTextArgs).ConfigureAwait(false);
                await ApplyOutputValueAsync(executionContext, outputValue).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                throw new InstructionRuntimeException("File read Failure.", exception);
            }
        }
    }
}
