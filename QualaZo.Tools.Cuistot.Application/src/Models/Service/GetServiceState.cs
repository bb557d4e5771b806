/*
 * Reads the current state of a named service as an instruction step. ExecuteAsync resolves the
 * Name vector in the execution context, sends a ServiceGetStateRequest through the mediator given
 * to the constructor, traces the returned state and stores it through the Output vector.
 */
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Enumerations;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Application.Requests.Service;
using MediatR;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Models.Service
{
    public class GetServiceState : BaseInstructionWithOutput<ServiceState>
    {
        /// <summary>
        /// Mediator that carries the state request to its handler.
        /// </summary>
        private readonly IMediator m_mediator;

        public GetServiceState(int entityId,
            string description,
            IVariableVector<string> name,
            IVariableVector<ServiceState> output,
            IMediator mediator)
            : base(entityId, description)
        {
            m_mediator = mediator;
            Name = name;
            Output = output;
        }

        /// <summary>
        /// The name of the service.
        /// </summary>
        [VectorSpec("The name of the service.")]
        public IVariableVector<string> Name { get; }

        /// <summary>
        /// The current service state.
        /// </summary>
        [VectorSpec("The current service state.")]
        public override IVariableVector<ServiceState> Output { get; }

        /// <summary>
        /// No checks are made before execution, so an empty or unknown service name is only met
        /// when ExecuteAsync sends the request.
        /// </summary>
        public override Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            return Task.CompletedTask;
        }

        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            var resolvedName = await Name.GetValueAsync(executionContext).ConfigureAwait(false);

            var state = await m_mediator.Send(new ServiceGetStateRequest
            {
                ServiceName = resolvedName
            }).ConfigureAwait(false);

            // The trace runs before the output is stored, so the state is logged even if storing
            // it fails.
            executionContext.Trace($"Service '{resolvedName}' current state is '{state}'.");

            await ApplyOutputValueAsync(executionContext, state).ConfigureAwait(false);
        }
    }
}
