using MediatR;
using System.Collections.Generic;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Service;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
    /// <inheritdoc />
    public class IsServiceInstalledInstructionFactory : InstructionFactory
    {
        private readonly IMediator m_mediator;

        /// <summary>
        /// Default ctor.
        /// </summary>
        /// <param name="mediator"></param>
        public IsServiceInstalledInstructionFactory(IMediator mediator)
        {
            m_mediator = mediator;
        }

        /// <inheritdoc />
        public override IInstruction CreateInstruction(
            int id,
            string instructionDisplayName,
            IDictionary<string, string> arguments)
        {
            // Get the specs from the instruction type Vector.
            var specifications = InstructionFactoryHelpers.GetVectorSpecifications<IsServiceInstalled>();
            // Check the specs based on the arguments (mandatory, optional, default value)
            specifications.CheckFactoryArguments<IsServiceInstalled>(arguments);

            // Create the VariableVector for arguments, based on the specifications metadata (defined on the instruction_type)
            var serviceNameVector = specifications.GetVariableVector<string, IsServiceInstalled>(arguments, $"{nameof(IsServiceInstalled.Name)}");
            var outputVector = specifications.GetVariableVector<bool, IsServiceInstalled>(arguments, $"{nameof(IsServiceInstalled.Output)}");

            // Create the instruction with all the required vector on proper type
            // This pattern is used so you cannot create an instruction without being forced to respect the specifications.
            var isServiceInstalled = new IsServiceInstalled(id, instructionDisplayName, serviceNameVector, outputVector, m_mediator);
            return isServiceInstalled;
        }
    }
}
