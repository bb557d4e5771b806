/*
 * Builds a SetWatchdogState instruction from a string argument map. It fetches that type's vector
 * specifications, checks the arguments against them, and extracts the boolean State vector. It
 * then constructs the instruction with that vector, the id, the display name and the stored
 * mediator.
 */
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Factories;
using QualaZo.Tools.Cuistot.Application.Sharp.Models.Hardware;
using MediatR;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Sharp.Factories
{
    /// <inheritdoc/>
    public class SetWatchdogStateInstructionFactory : InstructionFactory
    {
        /// <summary>
        /// Given to each created instruction, which sends its watchdog get and set requests through
        /// it.
        /// </summary>
        private readonly IMediator m_mediator;

        /// <inheritdoc/>
        public SetWatchdogStateInstructionFactory(IMediator mediator)
        {
            m_mediator = mediator;
        }

        /// <inheritdoc/>
        public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
        {
            var vectorSpecifications = InstructionFactoryHelpers.GetVectorSpecifications<SetWatchdogState>();

            InstructionFactoryHelpers.CheckFactoryArguments<SetWatchdogState>(vectorSpecifications, arguments);

            // nameof gives "State", the name declared in the property's VectorSpec attribute;
            // reached only after the check call returns.
            var state =
                InstructionFactoryHelpers.GetVariableVector<bool, SetWatchdogState>(
                    vectorSpecifications, arguments, nameof(SetWatchdogState.State));

            return new SetWatchdogState(id, instructionDisplayName, state, m_mediator);
        }
    }
}
