/*
 * Instruction that kills processes by image name through a ProcessKillRequest and interprets the
 * exit code and output it gets back. Exit code 0 is traced as success, and 0x80 is only a warning
 * because the process was not running. Any other code is an error. Every failure inside the try
 * block, including the mediator call itself, reaches the caller as an InstructionRuntimeException.
 */
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Exceptions;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Application.Requests.Process;
using MediatR;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Models.Process
{
    public class KillProcess: BaseInstruction
    {
        private readonly IMediator m_mediator;

        [VectorSpec("The image name of the process to kill", nameof(ImageName))]
        public IVariableVector<string> ImageName { get; }

        public KillProcess(int entityId, string description, IVariableVector<string> imageName, IMediator mediator)
            : base(entityId, description)
        {
            m_mediator = mediator;
            ImageName = imageName;
        }

        public override Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            return Task.CompletedTask;
        }

        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            // The image name is resolved outside the try block, so an error while resolving the
            // vector is not wrapped as a kill failure.
            var resolvedImageName = await ImageName.GetValueAsync(executionContext).ConfigureAwait(false);
            
            try
            {
                executionContext.Trace($"Process '{resolvedImageName}' will be killed.");
                var request = new ProcessKillRequest
                {
                    ImageName = resolvedImageName
                };

                var result = await m_mediator.Send(request).ConfigureAwait(false);
                // Only 0 and 0x80 let the instruction complete. Any other code, for example 1,
                // falls to the default branch, whose message includes StdOut for diagnosis.
                switch (result.ExitCode)
                {
                    case 0:
                        executionContext.Trace($"Process '{resolvedImageName}' has been killed successfully.");
                        break;
                    case 0x80: // Not found
                        executionContext.Warning($"Process '{resolvedImageName}' was not running and couldn't be killed.");
                        break;
                    default:
                        throw new System.Exception($"The process exit code is unexpected: ExitCode: '{result.ExitCode} StdOut: {result.StdOut}.");
                }
            }
            catch(System.Exception ex)
            {
                // The exception thrown by the default branch is caught here as well, so callers
                // only ever see it as the inner exception of this wrapper.
                throw new InstructionRuntimeException("Process kill failure.", ex);
            }
        }
    }
}
