/*
 * Defines an instruction that switches the device's health monitor on or off through MediatR
 * requests. The target value comes from the State vector, resolved against the execution context
 * at run time. Execution then reads the current state with a get request and logs it, sends a set
 * request carrying the target, and logs the target. One mediator instance carries both requests,
 * and the checkup step does no work.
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
using System.Threading;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Sharp.Models.Hardware
{
    /// <summary>
    /// Represent an instruction that set the Health Monitor/Repair on the QualaZo APU hardware.
    /// </summary>
    public class SetHealthMonitorState : BaseInstruction
    {
        /// <summary>
        /// Carries both the get and the set request; assigned once in the constructor and never
        /// replaced.
        /// </summary>
        private readonly IMediator m_mediator;

        /// <summary>
        /// Represent a vector that indicate the new state of the Health Monitor.
        /// </summary>
        [VectorSpec("TRUE: The health monitor will report health status and take repair actions in case of detected anomalies; FALSE: The health monitor reports, but does not take actions on health status.", "State", false)]
        public IVariableVector<bool> State
        {
            get;
        }

        /// <param name="entityId"><see cref="IEntity.Id"/>.</param>
        /// <param name="description"><inheritdoc/></param>
        /// <param name="state">Health Monitor state vector.</param>
        /// <param name="mediator"><see cref="Requests.Hardware.HealthMonitorSetStateRequest"/>.</param>
        public SetHealthMonitorState(int entityId, string description, IVariableVector<bool> state, IMediator mediator)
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
            // The vector is resolved before any request is sent, so if resolving it fails, nothing
            // reaches the device.
            var newState = await State.GetValueAsync(executionContext).ConfigureAwait(false);

            var currentState = await m_mediator.Send(new HealthMonitorGetStateRequest()).ConfigureAwait(false);

            executionContext.Information($"Health Monitor current status is '{(currentState ? "Enabled (true)" : "Disabled (false)")}'.");

            await m_mediator.Send(new HealthMonitorSetStateRequest { State = newState }).ConfigureAwait(false);

            // Prints the requested value, not one read back from the device; for example, current
            // false and newState true log "Disabled (false)" and then "Enabled (true)".
            executionContext.Information($"Health Monitor current status is '{(newState ? "Enabled (true)" : "Disabled (false)")}'.");
        }
    }
}
