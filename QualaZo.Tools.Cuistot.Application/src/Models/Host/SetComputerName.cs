/*
 * Instruction that renames the local machine. ExecuteAsync resolves the new name and reads the
 * current one through GetComputerNameRequest, only to trace it. It then sends
 * SetComputerNameRequest and checks the boolean result. On success it raises the context's
 * reboot-or-shutdown flag, which a conditional Reboot instruction later in the run reads to decide
 * whether to restart.
 */
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Exceptions;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Application.Requests.Computer;
using MediatR;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Models.Host
{
    public class SetComputerName: BaseInstruction
    {
        private readonly IMediator m_mediator;

        [VectorSpec("The new name of the computer.", nameof(NewName))]
        public IVariableVector<string> NewName { get; }

        public SetComputerName(int entityId, string description, IVariableVector<string> newName, IMediator mediator)
            : base(entityId, description)
        {
            m_mediator = mediator;
            NewName = newName;
        }

        public override Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            return Task.CompletedTask;
        }

        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            var resolvedNewName = await NewName.GetValueAsync(executionContext).ConfigureAwait(false);
            // The current name only appears in the trace; no comparison is made. Asking for the
            // name the machine already has still sends the request and still raises the flag.
            var resolvedCurrentName = await m_mediator.Send(new GetComputerNameRequest()).ConfigureAwait(false);
            
            executionContext.Trace($"Current machine local name is '{resolvedCurrentName}' and will be set to '{resolvedNewName}'.");

            var success = await m_mediator.Send(new SetComputerNameRequest
            {
                NewName = resolvedNewName
            }).ConfigureAwait(false);
            
            // A false result becomes an InstructionRuntimeException, so the flag and the
            // information message are reached only after the request reports success.
            if (!success)
            {
                throw new InstructionRuntimeException("Could not set the computer name.");
            }

            executionContext.RaiseRebootOrShutdownFlag();
            executionContext.Information($"New machine local name is now '{resolvedNewName}'. A reboot is required.");
        }
    }
}
