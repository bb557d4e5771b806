/*
 * Instruction that reboots the host through the mediator, optionally only when an earlier
 * instruction has raised the context's reboot-or-shutdown flag. ExecuteAsync resolves the timeout,
 * force and conditional vectors and decides whether to skip. Otherwise it requests a pause from
 * the context and sends a RebootRequest carrying the resolved timeout and force values.
 * SetComputerName is one instruction that raises the flag read here.
 */
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Application.Requests.Computer;
using MediatR;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Models.Host
{
    public class Reboot: BaseInstruction
    {
        private readonly IMediator m_mediator;

        [VectorSpec("A bool that represents whether the reboot will be performed only if the execution context RebootOrShutdown flag is set.", true, "false", false, nameof(Conditional))]
        public IVariableVector<bool> Conditional { get; }

        [VectorSpec("A bool that represents whether the reboot will be forced or not.", true, "false", false, nameof(Force))]
        public IVariableVector<bool> Force { get; }

        [VectorSpec("A number that indicates the seconds to be waited before initiating the reboot.", true, "0", false, nameof(Timeout))]
        public IVariableVector<int> Timeout { get; }

        public Reboot(int entityId, string description, IMediator mediator, IVariableVector<int> timeout, IVariableVector<bool> force, IVariableVector<bool> conditional)
            : base(entityId, description)
        {
            m_mediator = mediator;
            Timeout = timeout;
            Force = force;
            Conditional = conditional;
        }

        public override Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            return Task.CompletedTask;
        }

        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            var resolvedTimeout = await Timeout.GetValueAsync(executionContext).ConfigureAwait(false);
            var resolvedForce = await Force.GetValueAsync(executionContext).ConfigureAwait(false);
            var resolvedConditional = await Conditional.GetValueAsync(executionContext).ConfigureAwait(false);

            // Skipping needs all three at once: not forced, conditional, and flag not raised. For
            // example, force=false, conditional=true and no flag skips. With force=true the host
            // reboots anyway, and with conditional=false it reboots whatever the flag says.
            if (!resolvedForce && resolvedConditional && !executionContext.GetRebootOrShutdownFlag())
            {
                executionContext.Trace("Host will not be rebooted because the RebootRequired flag is not set and not forced.");
                return;
            }

            // RequestPause is called before the mediator send, so it has already happened even if
            // sending the reboot request throws.
            executionContext.RequestPause();
            executionContext.Information($"Host will {(resolvedForce ? "be forced to" : "not be forced to")} reboot in timeout {resolvedTimeout} sec.");
            await m_mediator.Send(new RebootRequest
            {
                Timeout = resolvedTimeout,
                Force = resolvedForce
            }).ConfigureAwait(false);
        }
    }
}
