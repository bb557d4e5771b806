/*
 * Defines an instruction that starts or stops an existing service. ExecuteAsync resolves the name,
 * the wanted running flag and a timeout in seconds, asks the mediator for the ServiceState, and
 * throws InstructionRuntimeException when the service is Uninstalled. When the state already
 * matches (Running for true, Stopped for false), it traces and returns. Otherwise it sends a
 * ServiceSetStatusRequest carrying the flag and the timeout. CheckupAsync does nothing.
 */
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Enumerations;
using QualaZo.Tools.Cuistot.Application.Exceptions;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Application.Requests.Service;
using MediatR;
using System;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Models.Service
{
    public class SetServiceStatus : BaseInstruction
    {
        /// <summary>
        /// Mediator that carries the state query and the status change request.
        /// </summary>
        private readonly IMediator m_mediator;
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="entityId">Instruction entity id.</param>
        /// <param name="description">Instruction description.</param>
        /// <param name="name">The name of the service.</param>
        /// <param name="wantRunning">The expected state for the service (True = Started, False = Stopped).</param>
        /// <param name="serviceTimeoutSeconds">The number of seconds before the timing out on service Start/Stop.</param>
        /// <param name="mediator">The mediator.</param>
        public SetServiceStatus(
            int entityId,
            string description,
            IVariableVector<string> name,
            IVariableVector<bool> wantRunning,
            IVariableVector<int> serviceTimeoutSeconds,
            IMediator mediator) : base(entityId, description)
        {
            m_mediator = mediator;
            ServiceTimeoutSeconds = serviceTimeoutSeconds;
            Name = name;
            WantRunning = wantRunning;
        }

        [VectorSpec("The name of the service.", "Name", false)]
        public IVariableVector<string> Name { get; }

        [VectorSpec("The expected state for the service (True = Started, False = Stopped).", "WantRunning", false)]
        public IVariableVector<bool> WantRunning { get; }

        /// <summary>
        /// The timeout is passed unchanged to the set request; this class does not check its range.
        /// </summary>
        [VectorSpec("The number of seconds before the timing out on service Start/Stop.", true, "30", false, "ServiceTimeoutSeconds")]
        public IVariableVector<int> ServiceTimeoutSeconds { get; }

        /// <summary>
        /// Checkup.
        /// </summary>
        public override Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sequence.
        /// </summary>
        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            string resolvedName = await Name.GetValueAsync(executionContext).ConfigureAwait(false);
            bool wantRunning = await WantRunning.GetValueAsync(executionContext).ConfigureAwait(false);
            // The timeout is resolved even when no change is needed, so an unresolvable timeout
            // fails the instruction in every case.
            int serviceTimeoutSeconds = await ServiceTimeoutSeconds.GetValueAsync(executionContext).ConfigureAwait(false);

            var stateRequest = new ServiceGetStateRequest
            {
                ServiceName = resolvedName
            };
            var currentState = await m_mediator.Send(stateRequest).ConfigureAwait(false);

            executionContext.Trace($"Service '{resolvedName}' current status is '{currentState}'.");

            // A missing service is an error here rather than a no-op, unlike an already matching
            // state.
            if (currentState == ServiceState.Uninstalled)
            {
                throw new InstructionRuntimeException($"The service '{resolvedName}' is not installed.");
            }

            // Only Running and Stopped count as matching; any other state reported by the query
            // falls through, and a set request is sent. Example: wantRunning false with a Running
            // service sends a request with WantRunning false and the resolved timeout.
            if ((wantRunning && currentState == ServiceState.Running) || (!wantRunning && currentState == ServiceState.Stopped))
            {
                // Already in expected state - give-up.
                executionContext.Trace($"Service '{resolvedName}' is already of required status '{currentState}', giving up...");
                return;
            }

            var setServiceStatusRequest = new ServiceSetStatusRequest
            {
                ServiceName = resolvedName,
                WantRunning = wantRunning,
                ServiceTimeoutSeconds = serviceTimeoutSeconds
            };
            // Failures from the set request propagate unwrapped, so the final trace is skipped.
            await m_mediator.Send(setServiceStatusRequest).ConfigureAwait(false);

            // Reports the wanted status taken from the flag, not a state queried again after the
            // request.
            executionContext.Trace($"Service '{resolvedName}' status is now '{(wantRunning ? "Running" : "Stopped")}'.");

        }

    }
}
