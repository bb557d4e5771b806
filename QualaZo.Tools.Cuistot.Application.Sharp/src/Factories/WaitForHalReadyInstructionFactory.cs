/*
 * Builds a WaitForHalReady instruction from a string argument map. It reads that type's vector
 * specifications, checks the arguments, and extracts an integer Timeout vector. It then constructs
 * the instruction with that vector, the id, the display name and the stored mediator.
 */
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Factories;
using MediatR;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Sharp.Factories
{
    /// <inheritdoc/>
    public class WaitForHalReadyInstructionFactory : InstructionFactory
    {
        /// <summary>
        /// Forwarded to each created instruction, which sends its wait request through it.
        /// </summary>
        private readonly IMediator m_mediator;

        /// <inheritdoc/>
        public WaitForHalReadyInstructionFactory(IMediator mediator)
        {
            m_mediator = mediator;
        }

        /// <inheritdoc/>
        public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
        {
            var vectorSpecifications = InstructionFactoryHelpers.GetVectorSpecifications<Models.State.WaitForHalReady>();

            InstructionFactoryHelpers.CheckFactoryArguments<Models.State.WaitForHalReady>(vectorSpecifications, arguments);

            // Reads an int rather than a bool vector; nameof gives "Timeout", the name in the
            // property's VectorSpec attribute.
            var timeout =
                InstructionFactoryHelpers.GetVariableVector<int, Models.State.WaitForHalReady>(
                    vectorSpecifications, arguments, nameof(Models.State.WaitForHalReady.Timeout));

            return new Models.State.WaitForHalReady(id, instructionDisplayName, timeout, m_mediator);
        }
    }
}
