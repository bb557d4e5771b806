using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Factories;
using QualaZo.Tools.Cuistot.Application.Windows.Models.Miscellaneous;
using MediatR;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Windows.Factories
{
    /// <summary>
    /// Provides a way to create a new SetNtfsTimestamp instruction from an argument dictionary.

    /// </summary>
    public class SetNtfsTimestampInstructionFactory : InstructionFactory // Don't change name, it's used with reflection
    {
        /// <summary>
        /// The MediatR mediator.
        /// </summary>
        private readonly IMediator m_mediator;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="mediator">The MediatR mediator.</param>
        public SetNtfsTimestampInstructionFactory(IMediator mediator)
        {
            m_mediator = mediator;
        }
        public override IInstruction CreateInstruction(
            int id,
            string instructionDisplayName,
            IDictionary<string, string> arguments)
        {
            var vectorSpecifications = InstructionFactoryHelpers.GetVectorSpecifications<SetNtfsTimestamp>();

            InstructionFactoryHelpers.CheckFactoryArguments<SetNtfsTimestamp>(vectorSpecifications, arguments);

            var enabled = InstructionFactoryHelpers.GetVariableVector<bool, SetNtfsTimestamp>(vectorSpecifications, arguments, "Enabled");

            return new SetNtfsTimestamp(
                id,
                instructionDisplayName,
                enabled,
                m_mediator);
        }
    }
}
