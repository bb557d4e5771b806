using MediatR;
using System.Collections.Generic;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Service;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
    /// <inheritdoc />
    public class SetServiceDependenciesInstructionFactory : InstructionFactory
    {
        private readonly IMediator m_mediator;

        /// <summary>
        /// Default ctor.
        /// </summary>
        public SetServiceDependenciesInstructionFactory(IMediator mediator)
        {
            m_mediator = mediator;
        }

        /// <inheritdoc />
        public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
        {
            // Get the specs from the instruction type Vector.
            var specifications = InstructionFactoryHelpers.GetVectorSpecifications<SetServiceDependencies>();
            // Check the specs based on the arguments (mandatory, optional, default value)
            specifications.CheckFactoryArguments<SetServiceDependencies>(arguments);

            // Create the VariableVector for arguments, based on the specifications metadata (defined on the instruction_type)
            var serviceNameVector = specifications.GetVariableVector<string, SetServiceDependencies>(arguments, nameof(SetServiceDependencies.Name));
            var dependenciesVector = specifications.GetVariableVector<string, SetServiceDependencies>(arguments, nameof(SetServiceDependencies.Dependencies));

            // Create the instruction with all the required vector on proper type
            // This pattern is used so you cannot create an instruction without being forced to respect the specifications.
            var setDependencies = new SetServiceDependencies(id, instructionDisplayName, serviceNameVector, dependenciesVector, m_mediator);
            return setDependencies;
        }
    }
}
