/*
 * Instruction that polls a service's state until it equals an expected ServiceState or the
 * attempts run out. ExecuteAsync resolves the name, timeout and expected state, then queries the
 * state through ServiceGetStateRequest once per loop pass and returns as soon as it matches. After
 * the last attempt it logs a warning and throws InstructionRuntimeException.
 */
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Enumerations;
using QualaZo.Tools.Cuistot.Application.Exceptions;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Application.Requests.Service;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Models.Service
{
    public class WaitForServiceStatus: BaseInstruction
    {
        private readonly IMediator m_mediator;

        [VectorSpec("The expected state of the service.", nameof(ExpectedState))]
        public IVariableVector<ServiceState> ExpectedState { get; }

        [VectorSpec("The name of the service.", nameof(Name))]
        public IVariableVector<string> Name { get; }

        [VectorSpec("The timeout in seconds before giving up.", true, "30", false, nameof(Timeout))]
        public IVariableVector<int> Timeout { get; }

        public WaitForServiceStatus(int entityId, string description, IVariableVector<string> name,
            IVariableVector<ServiceState> expectedState, IVariableVector<int> timeout, IMediator mediator)
            : base(entityId, description)
        {
            m_mediator = mediator;
            ExpectedState = expectedState;
            Timeout = timeout;
            Name = name;
        }

        public override Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            return Task.CompletedTask;
        }

        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            var resolvedName = await Name.GetValueAsync(executionContext).ConfigureAwait(false);
            var timeout = await Timeout.GetValueAsync(executionContext).ConfigureAwait(false);
            var resolvedExpectedState = await ExpectedState.GetValueAsync(executionContext).ConfigureAwait(false);

            // The timeout counts attempts, each failed one followed by a one-second delay, so the
            // real wait is the timeout in seconds plus the time each query takes. With a timeout
            // of 3, checks run at i=0,1,2 and the instruction gives up after three delays. A
            // timeout of 0 or less skips the loop and throws without querying.
            for (var i = 0; i < timeout; i++)
            {
                executionContext.Trace($"({i}/{timeout}) Waiting for service '{resolvedName}' status to be '{resolvedExpectedState}'...");

                var resolvedState = await m_mediator.Send(new ServiceGetStateRequest
                {
                    ServiceName = resolvedName
                }).ConfigureAwait(false);

                // A match on the first pass returns straight away, without any delay.
                if (resolvedState == resolvedExpectedState)
                {
                    executionContext.Trace($"({i}/{timeout}) ... and the service '{resolvedName}' status is '{resolvedExpectedState}'.");
                    return;
                }
                
                executionContext.Trace($"({i}/{timeout}) ... and the service '{resolvedName}' status '{resolvedState}' is still not '{resolvedExpectedState}'...");
                // This delay also runs after the final failed check, before the timeout warning is
                // issued.
                await Task.Delay(1000).ConfigureAwait(false);
            }

            executionContext.Warning($"Timeout! The service '{resolvedName}' status is still not '{resolvedExpectedState}' after {timeout} seconds... Giving up.");
            throw new InstructionRuntimeException($"Timeout! The service '{resolvedName}' status is still not '{resolvedExpectedState}'...");
        }
    }
}
