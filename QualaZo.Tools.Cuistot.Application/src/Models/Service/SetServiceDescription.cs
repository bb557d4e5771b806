/*
 * Defines an instruction that sets a new description on an existing service. ExecuteAsync resolves
 * the service name and the new description, then asks the mediator for the service state. It
 * throws InstructionRuntimeException when the state is Uninstalled and otherwise sends a
 * ServiceChangeDescriptionRequest. The description is sent on every run without reading the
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
    public class SetServiceDescription : BaseInstruction
    {
        /// <summary>
        /// Mediator that carries the state query and the description change request.
        /// </summary>
        private readonly IMediator m_mediator;
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="entityId">Instruction entity id.</param>
        /// <param name="description">Instruction description.</param>
        /// <param name="name">The name of the service.</param>
        /// <param name="newDescription">The new description of the service.</param>
        /// <param name="mediator">The mediator.</param>
        public SetServiceDescription(
            int entityId,
            string description,
            IVariableVector<string> name,
            IVariableVector<string> newDescription,
            IMediator mediator) : base(entityId, description)
        {
            m_mediator = mediator;
            Name = name;
            NewDescription = newDescription;
        }

        [VectorSpec("The name of the service.", "Name", false)]
        public IVariableVector<string> Name { get; }

        [VectorSpec("The new description of the service.", "NewDescription", false)]
        public IVariableVector<string> NewDescription { get; }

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
            string newDescription = await NewDescription.GetValueAsync(executionContext).ConfigureAwait(false);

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

            var setDescriptionRequest = new ServiceChangeDescriptionRequest
            {
                ServiceName = resolvedName,
                NewDescription = newDescription
            };
            // Errors from the change request are not wrapped and reach the caller as thrown.
            await m_mediator.Send(setDescriptionRequest).ConfigureAwait(false);

            // This is traced only after the send returns, so the log names the new description
            // only on success; an empty value appears as ''.
            executionContext.Trace($"Service '{resolvedName}' new description is '{newDescription}'.");
        }
    }
}
