/*
 * Defines an instruction that sets a new display name on an existing service. ExecuteAsync
 * resolves the service name and the new display name, then asks the mediator for the service
 * state. It throws InstructionRuntimeException when the state is Uninstalled and otherwise sends a
 * ServiceChangeDisplayNameRequest. The display name is sent on every run without reading the
 * current one. CheckupAsync does nothing.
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
    public class SetServiceDisplayName : BaseInstruction
    {
        /// <summary>
        /// Mediator that carries the state query and the display name change request.
        /// </summary>
        private readonly IMediator m_mediator;
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="entityId">Instruction entity id.</param>
        /// <param name="description">Instruction description.</param>
        /// <param name="name">The name of the service.</param>
        /// <param name="newDisplayName">The new display name of the service.</param>
        /// <param name="mediator">The mediator.</param>
        public SetServiceDisplayName(
            int entityId,
            string description,
            IVariableVector<string> name,
            IVariableVector<string> newDisplayName,
            IMediator mediator) : base(entityId, description)
        {
            m_mediator = mediator;
            Name = name;
            NewDisplayName = newDisplayName;
        }

        [VectorSpec("The name of the service.", "Name", false)]
        public IVariableVector<string> Name { get; }

        [VectorSpec("The new display name of the service.", "NewDisplayName", false)]
        public IVariableVector<string> NewDisplayName { get; }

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
            // Both values are resolved before the installed check, so a resolution failure takes
            // precedence over the not-installed error.
            string newDisplayName = await NewDisplayName.GetValueAsync(executionContext).ConfigureAwait(false);

            var request = new ServiceGetStateRequest
            {
                ServiceName = resolvedName
            };
            // The state is used only for the installed check here and is not traced.
            var currentState = await m_mediator.Send(request).ConfigureAwait(false);

            if (currentState == ServiceState.Uninstalled)
            {
                // Any state other than Uninstalled lets the change go ahead, whether the service
                // is running or stopped.
                throw new InstructionRuntimeException($"The service '{resolvedName}' is not installed.");
            }

            var setDisplayNameRequest = new ServiceChangeDisplayNameRequest
            {
                ServiceName = resolvedName,
                NewDisplayName = newDisplayName
            };
            // Errors from the change request are not wrapped and reach the caller as thrown.
            await m_mediator.Send(setDisplayNameRequest).ConfigureAwait(false);

            // This is traced only after the send returns, so the log names the new display name
            // only on success.
            executionContext.Trace($"Service '{resolvedName}' new display name is '{newDisplayName}'.");

        }

    }
}
