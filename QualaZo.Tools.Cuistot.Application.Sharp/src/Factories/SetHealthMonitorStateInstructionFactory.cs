/*
 * Builds a SetHealthMonitorState instruction from a string argument map. It reads the instruction
 * type's vector specifications, checks the arguments against them, and extracts the boolean State
 * vector. It then passes that vector, the id, the display name and the stored mediator to the
 * instruction's constructor.
 */
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Factories;
using QualaZo.Tools.Cuistot.Application.Sharp.Models.Hardware;
using MediatR;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Sharp.Factories
{
    /// <inheritdoc/>
    public class SetHealthMonitorStateInstructionFactory : InstructionFactory
    {
        /// <summary>
        /// Handed unchanged to every instruction this factory creates, which sends its hardware
        /// requests through it.
        /// </summary>
        private readonly IMediator m_mediator;

        /// <inheritdoc/>
        public SetHealthMonitorStateInstructionFactory(IMediator mediator)
        {
            m_mediator = mediator;
        }

        /// <inheritdoc/>
        public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
        {
            var vectorSpecifications = InstructionFactoryHelpers.GetVectorSpecifications<SetHealthMonitorState>();

            InstructionFactoryHelpers.CheckFactoryArguments<SetHealthMonitorState>(vectorSpecifications, arguments);

            // nameof yields "State", the same name the VectorSpec attribute gives the property;
            // this runs only after the check call has returned.
            var state =
                InstructionFactoryHelpers.GetVariableVector<bool, SetHealthMonitorState>(
                    vectorSpecifications, arguments, nameof(SetHealthMonitorState.State));

            return new SetHealthMonitorState(id, instructionDisplayName, state, m_mediator);
        }
    }
}
