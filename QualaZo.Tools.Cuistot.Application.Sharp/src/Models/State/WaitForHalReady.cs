/*
 * Defines an instruction that waits until a mediator handler reports the HAL service ready or
 * gives up. At run time the Timeout vector is resolved and placed in a WaitForHalReadyRequest. The
 * handler's boolean reply decides the outcome: true returns normally, while false logs a warning
 * and ends the instruction with an InstructionRuntimeException. The checkup step does no work.
 */
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Exceptions;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Application.Sharp.Requests;
using MediatR;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Sharp.Models.State
{
    /// <summary>
    /// Represent an instruction to wait for the HAL service to be ready.
    /// </summary>
    public class WaitForHalReady : BaseInstruction
    {
        /// <summary>
        /// Sends the wait request; assigned once through the constructor.
        /// </summary>
        private readonly IMediator m_mediator;

        /// <summary>
        /// Represent a vector that indicate the number of seconds to be waited before giving up.
        /// </summary>
        [VectorSpec("A number that indicate the seconds to be waited before giving up.", true, "300", false, "Timeout")]
        public IVariableVector<int> Timeout
        {
            get;
        }

        /// <param name="entityId"><see cref="IEntity.Id"/>.</param>
        /// <param name="description"><inheritdoc/></param>
        /// <param name="timeout"><see cref="Models.State.WaitForHalReady.Timeout"/>.</param>
        /// <param name="mediator"><see cref="WaitForHalReadyRequest"/>.</param>
        public WaitForHalReady(int entityId, string description, IVariableVector<int> timeout, IMediator mediator)
            : base(entityId, description)
        {
            m_mediator = mediator;

            Timeout = timeout;
        }

        /// <inheritdoc/>
        public override async Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            await Task.CompletedTask;
        }

        /// <inheritdoc/>
        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            // Resolved at execution time, not in the constructor, so the value comes from the
            // current execution context.
            var timeout = await Timeout.GetValueAsync(executionContext).ConfigureAwait(false);

            executionContext.Information($"Waiting for HAL service to be ready.");

            // The handler's reply carries the whole outcome; this instruction does no timing of
            // its own and only forwards the integer.
            var result = await m_mediator.Send(new WaitForHalReadyRequest { Timeout = timeout }).ConfigureAwait(false);

            if (result == false)
            {
                // The warning is written before throwing, so the log records the failure even
                // though the exception then ends the instruction.
                executionContext.Warning($"Timeout expired waiting for HAL service to be ready.");

                throw new InstructionRuntimeException("Timeout expired waiting for HAL service to be ready.");
            }
        }
    }
}
