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
    public class SetServiceFailureModes : BaseInstruction
    {
        private readonly IMediator m_mediator;
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="entityId">Instruction entity id.</param>
        /// <param name="description">Instruction description.</param>
        /// <param name="name">The name of the service to modify.</param>
        /// <param name="reset">Specifies the length of the period (in seconds) with no failures after which the failure count should be reset to 0. Note that this parameter requires the actions parameter.</param>
        /// <param name="command">Specifies the command-line command to be run when the specified service fails.</param>
        /// <param name="actions">Specifies one or more failure actions and their delay times (in milliseconds), separated by a forward slash (/). Valid actions are run, restart, and reboot. If more than one action is specified, each action must be separated by a forward slash. Use actions= "" to take no action a service fails. Note that this parameter requires the reset= parameter.</param>
        /// <param name="mediator">The mediator.</param>
        public SetServiceFailureModes(
            int entityId,
            string description,
            IVariableVector<string> name,
            IVariableVector<string> reset,
            IVariableVector<string> command,
            IVariableVector<string> actions,
            IMediator mediator) : base(entityId, description)
        {
            m_mediator = mediator;
            Name = name;
            Reset = reset;
            Command = command;
            Actions = actions;
        }

        [VectorSpec("The name of the service to modify.", "Name", false)]
        public IVariableVector<string> Name { get; }

        [VectorSpec("Specifies the length of the period (in seconds) with no failures after which the failure count should be reset to 0. Note that this parameter requires the actions parameter.", "Reset", false)]
        public IVariableVector<string> Reset { get; }

        [VectorSpec("Specifies the command-line command to be run when the specified service fails.", true, "", false, "Command")]
        public IVariableVector<string> Command { get; }

        [VectorSpec("Specifies one or more failure actions and their delay times (in milliseconds), separated by a forward slash (/). Valid actions are run, restart, and reboot. If more than one action is specified, each action must be separated by a forward slash. Use actions= \"\" to take no action a service fails. Note that this parameter requires the reset= parameter.", "Actions", false)]
        public IVariableVector<string> Actions { get; }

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
            string reset = await Reset.GetValueAsync(executionContext).ConfigureAwait(false);
            string command = await Command.GetValueAsync(executionContext).ConfigureAwait(false);
            string actions = await Actions.GetValueAsync(executionContext).ConfigureAwait(false);


            var stateRequest = new ServiceGetStateRequest
            {
                ServiceName = name
            };
            var currentState = await m_mediator.Send(stateRequest).ConfigureAwait(false);

            executionContext.Trace($"Service '{name}' current state is '{currentState}'.");

            if (currentState == ServiceState.Uninstalled)
            {
                throw new InstructionRuntimeException($"Service {name} doesn't exist and we therefore can't modify it's failure modes.");
            }

            var failureModeRequest = new ServiceSetFailureModesRequest
            {
                ServiceName = name,
                Reset = reset,
                Command = command,
                Actions = actions
            };

            await m_mediator.Send(failureModeRequest).ConfigureAwait(false);

        }
    }
}
