/*
 * Builds a SetUpdateLedState instruction from a string argument map. It reads that type's vector
 * specifications, checks the arguments against them, and pulls out the boolean State vector. It
 * then hands that vector, the id, the display name and the stored mediator to the constructor.
 */
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Factories;
using QualaZo.Tools.Cuistot.Application.Sharp.Models.Hardware;
using MediatR;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Sharp.Factories
{
    /// <inheritdoc/>
    public class SetUpdateLedStateInstructionFactory : InstructionFactory
    {
        /// <summary>
        /// Passed as is to each created instruction, which uses it for its LED get and set
        /// requests.
        /// </summary>
        private readonly IMediator m_mediator;

        /// <inheritdoc/>
        public SetUpdateLedStateInstructionFactory(IMediator mediator)
        {
            m_mediator = mediator;
        }

        /// <inheritdoc/>
        public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
        {
            var vectorSpecifications = InstructionFactoryHelpers.GetVectorSpecifications<SetUpdateLedState>();

            InstructionFactoryHelpers.CheckFactoryArguments<SetUpdateLedState>(vectorSpecifications, arguments);

            // nameof produces "State", matching the name in the property's VectorSpec attribute;
            // extraction follows the argument check.
            var state =
                InstructionFactoryHelpers.GetVariableVector<bool, SetUpdateLedState>(
                    vectorSpecifications, arguments, nameof(SetUpdateLedState.State));

            return new SetUpdateLedState(id, instructionDisplayName, state, m_mediator);
        }
    }
}
