/*
 * Defines an instruction that puts the device's update LED into update mode or back to normal mode
 * through MediatR requests. The target value comes from the State vector, resolved at run time
 * against the execution context. Execution queries the current mode and logs it, sends a set
 * request with the target, and logs the target. A single mediator carries both requests, and the
 * checkup step does nothing.
 */
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Exceptions;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Application.Sharp.Requests.Hardware;
using MediatR;
using System;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Sharp.Models.Hardware
{
    /// <summary>
    /// Represent an instruction that set the Update LED on the QualaZo APU hardware.
    /// </summary>
    public class SetUpdateLedState : BaseInstruction
    {
        /// <summary>
        /// Used for both the LED get and set requests; set once in the constructor.
        /// </summary>
        private readonly IMediator m_mediator;

        /// <summary>
        /// Represent a vector that indicate the new state of the Update LED.
        /// </summary>
        [VectorSpec("TRUE: Flashing in Update Mode; FALSE: normal LED mode (health monitor)", "State", false)]
        public IVariableVector<bool> State
        {
            get;
        }

        /// <param name="entityId"><see cref="IEntity.Id"/>.</param>
        /// <param name="description"><inheritdoc/></param>
        /// <param name="state">Update LED state vector.</param>
        /// <param name="mediator"><see cref="UpdateLedSetStateRequest"/>.</param>
        public SetUpdateLedState(int entityId, string description, IVariableVector<bool> state, IMediator mediator)
            : base(entityId, description)
        {
            m_mediator = mediator;
            State = state;
        }

        /// <inheritdoc/>
        public override async Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            await Task.CompletedTask;
        }

        /// <inheritdoc/>
        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            // Resolved first, so a failure here leaves the LED untouched because no request has
            // been sent yet.
            var newState = await State.GetValueAsync(executionContext).ConfigureAwait(false);

            var currentState = await m_mediator.Send(new UpdateLedGetStateRequest()).ConfigureAwait(false);

            executionContext.Information($"Update LED current status is '{(currentState ? "In Update mode (true)" : "In normal mode (false)")}'.");

            await m_mediator.Send(new UpdateLedSetStateRequest { State = newState }).ConfigureAwait(false);

            // Reports the requested mode, not a value read back; for example, current false and
            // newState true log "In normal mode (false)" and then "In Update mode (true)".
            executionContext.Information($"Update LED current status is '{(newState ? "In Update mode (true)" : "In normal mode (false)")}'.");
        }
    }
}
