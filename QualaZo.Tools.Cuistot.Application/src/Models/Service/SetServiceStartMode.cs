/*
 * Defines an instruction that brings a service's automatic start mode to a requested StartMode
 * value. ExecuteAsync resolves the name and mode, then fails with InstructionRuntimeException if
 * the mediator reports the service Uninstalled. Otherwise it reads the current automatic start
 * mode and sends a ServiceSetAutomaticStartModeRequest only when that mode differs. A service
 * already in the requested mode gets a trace but no change request. CheckupAsync does nothing.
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
    public class SetServiceStartMode : BaseInstruction
    {
        /// <summary>
        /// Mediator that carries the state query, the current-mode query and the set request.
        /// </summary>
        private readonly IMediator m_mediator;
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="entityId">Instruction entity id.</param>
        /// <param name="description">Instruction description.</param>
        /// <param name="name">The name of the service to modify.</param>
        /// <param name="startMode">The automatic start mode to set.</param>
        /// <param name="mediator">The mediator.</param>
        public SetServiceStartMode(
            int entityId,
            string description,
            IVariableVector<string> name,
            IVariableVector<StartMode> startMode,
            IMediator mediator) : base(entityId, description)
        {
            m_mediator = mediator;
            Name = name;
            StartMode = startMode;
        }

        [VectorSpec("The name of the service to modify.", "Name", false)]
        public IVariableVector<string> Name { get; }

        [VectorSpec("The automatic start mode to set.", "StartMode", false)]
        public IVariableVector<StartMode> StartMode { get; }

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
            string name = await Name.GetValueAsync(executionContext).ConfigureAwait(false);
            // The mode is resolved before the service is checked, so a resolution failure aborts
            // the run even for a missing service.
            StartMode startMode = await StartMode.GetValueAsync(executionContext).ConfigureAwait(false);

            var stateRequest = new ServiceGetStateRequest
            {
                ServiceName = name
            };

            // This state is used only for the installed check and is not traced.
            var currentState = await m_mediator.Send(stateRequest).ConfigureAwait(false);

            if (currentState == ServiceState.Uninstalled)
            {
                throw new InstructionRuntimeException($"The service '{name}' is not installed.");
            }

            // Reading the current mode first makes repeated runs harmless: a matching mode ends
            // the run after the trace.
            var getAutomaticStartModeRequest = new ServiceGetAutomaticStartModeRequest
            {
                ServiceName = name
            };

            var currentStartMode = await m_mediator.Send(getAutomaticStartModeRequest).ConfigureAwait(false);
            // One trace reports the current mode and, through the conditional, either the planned
            // change or that nothing is needed. Example: current X with requested Y gives "...is
            // 'X'. Mode will be changed to 'Y'".
            executionContext.Trace($"Service '{name}' current automatic start mode is '{currentStartMode}'. " +
                        $"{(currentStartMode != startMode ? $"Mode will be changed to '{startMode}'" : "No further action required.")}");

            // Uses the same comparison as the trace, so the logged plan and the action taken
            // agree.
            if (currentStartMode != startMode)
            {
                var setAutomaticStartModeRequest = new ServiceSetAutomaticStartModeRequest
                {
                    ServiceName = name,
                    Mode = startMode
                };

                await m_mediator.Send(setAutomaticStartModeRequest).ConfigureAwait(false);

                // Reports the requested mode, not a value read back from the service.
                executionContext.Trace($"Service '{name}' automatic start mode now is '{startMode}'.");
            }

        }
    }
}
