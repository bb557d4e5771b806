using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Factories;
using QualaZo.Tools.Cuistot.Application.Windows.Models.Miscellaneous;
using MediatR;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Windows.Factories
{
    /// <summary>
    /// Provides a way to create a new SetWriteCache instruction from an argument dictionary.
    /// </summary>
    public class SetWriteCacheInstructionFactory : InstructionFactory // Don't change name, it's used with reflection
    {
        /// <summary>
        /// The MediatR mediator.
        /// </summary>
        private readonly IMediator m_mediator;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="mediator">The MediatR mediator.</param>
        public SetWriteCacheInstructionFactory(IMediator mediator)
        {
            m_mediator = mediator;
        }
        public override IInstruction CreateInstruction(
            int id,
            string instructionDisplayName,
            IDictionary<string, string> arguments)
        {
            var vectorSpecifications = InstructionFactoryHelpers.GetVectorSpecifications<SetWriteCache>();

            InstructionFactoryHelpers.CheckFactoryArguments<SetWriteCache>(vectorSpecifications, arguments);

            var enabled = InstructionFactoryHelpers.GetVariableVector<bool, SetWriteCache>(vectorSpecifications, arguments, "Enabled");
            var driveIndex = InstructionFactoryHelpers.GetVariableVector<string, SetWriteCache>(vectorSpecifications, arguments, "DrivePath");
            
            return new SetWriteCache(
                id,
                instructionDisplayName,
                driveIndex,
                enabled,
                m_mediator);
        }
    }
}
