/*
 * Checks a file path once per second until the file's presence matches the expected state or the
 * trials run out. ExecuteAsync resolves the path, the expected state and the timeout, and prefixes
 * a relative path with the runner root path. It then repeats an existence request through the
 * mediator, tracing each trial. It returns at the first match and throws
 * InstructionRuntimeException when every trial has missed.
 */
using MediatR;
using System;
using System.Threading;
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
    /// This instruction waits until a file exists or does not exist.
    /// </summary>
    public class WaitUntilFileExists : BaseInstruction
    {
        /// <summary>
        /// Sends the existence request made on each trial.
        /// </summary>
        private readonly IMediator m_mediator;

        /// <summary>
        /// The timeout to wait. Unit: seconds.
        /// </summary>
        [VectorSpec(description: "The timeout in seconds.", defaultValue: "30", name: "Timeout")]
        public IVariableVector<int> Timeout { get; }

        /// <summary>
        /// The final status to wait.
        /// </summary>
        [VectorSpec(description: "The final expected status. True: wait until it exists; False: wait until the file does not exists.", name: "Exists", mandatory: false)]
        public IVariableVector<bool> Exists { get; }

        /// <summary>
        /// The path of the file to check.
        /// </summary>
        [StringVectorConstraint(0, 255)]
        [VectorSpec(description: "The path of the file we want to verify exists.", name: "Path", mandatory: false)]
        public IVariableVector<string> Path { get; }

        /// <summary>
        /// Constructor
        /// </summary>
        public WaitUntilFileExists(
            int entityId,
            string description,
            IVariableVector<string> path,
            IVariableVector<bool> exists,
            IVariableVector<int> timeout,
             IMediator mediator)
            : base(entityId, description)
        {
            // The vectors stay unresolved until ExecuteAsync reads them.
            m_mediator = mediator;
            Exists = exists;
            Timeout = timeout;
            Path = path;
        }

        /// <inheritdoc />
        public override Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            // No checks run ahead of execution; the returned task is already complete.
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            string path = await Path.GetValueAsync(executionContext).ConfigureAwait(false);
            // The timeout counts one-second trials rather than setting a deadline, so the time
            // each request takes comes on top of the delays.
            int timeout = await Timeout.GetValueAsync(executionContext).ConfigureAwait(false);
            bool fileExpectedExists = await Exists.GetValueAsync(executionContext).ConfigureAwait(false);

            // Wording for the expected state, reused in every trace and in the timeout error.
            string expectedExists = fileExpectedExists ? "exists" : "do not exists";

            if (!System.IO.Path.IsPathRooted(path))
            {
                path = System.IO.Path.Combine(executionContext.GetRunnerRootPath(), path);
                executionContext.Trace($"The {nameof(Path)} path is relative. Path was appended with runner root path. It is now {path}.");
            }

            // With timeout 30 there are at most 30 checks, traced as trials 0 to 29. A timeout of
            // 0 or below skips the loop and throws at once without checking the file.
            for (int iter = 0; iter < timeout; iter++)
            {
                var fileExistsArgs = new FileExistsRequest { Path = path };
                bool isOperationCompleted = await m_mediator.Send(fileExistsArgs).ConfigureAwait(false);

                string fileExists = isOperationCompleted ? "exists" : "do not exists";
                executionContext.Trace($"The file '{path}' {fileExists}. Expecting the file to {expectedExists}. (Trial {iter}/{timeout})");
                // With Exists set to false, the wait is for the file to be absent, and the loop
                // ends on the first trial where the request reports no file.
                if (isOperationCompleted == fileExpectedExists)
                {
                    return;
                }

                // The delay follows only a miss, so a match on the first trial returns without any
                // wait.
                await Task.Delay(1000).ConfigureAwait(false);
            }

            // Reached only after every trial missed; the message gives the timeout value in
            // seconds.
            throw new InstructionRuntimeException($"Timeout. The file '{path}' was expected to {expectedExists}, but after {timeout} seconds, it did not.");
        }
    }
}
