using MediatR;
using System.Collections.Generic;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Host;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
    /// <inheritdoc />
    public class RebootInstructionFactory : InstructionFactory
    {
        private readonly IMediator m_mediator;

        /// <summary>
        /// Default ctor.
        /// </summary>
        /// <param name="mediator"></param>
        public RebootInstructionFactory(IMediator mediator)
        {
            m_mediator = mediator;
        }

        /// <inheritdoc />
        public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
        {
            // Get the specs from the instruction type Vector.
            var specifications = InstructionFactoryHelpers.GetVectorSpecifications<Reboot>();
            // Check the specs based on the arguments (mandatory, optional, default value)
            specifications.CheckFactoryArguments<Reboot>(arguments);

            // Create the VariableVector for arguments, based on the specifications metadata (defined on the instruction_type)
            var timeoutVector = specifications.GetVariableVector<int, Reboot>(arguments, nameof(Reboot.Timeout));
            var forceVector = specifications.GetVariableVector<bool, Reboot>(arguments, nameof(Reboot.Force));
            var conditionalVector = specifications.GetVariableVector<bool, Reboot>(arguments, nameof(Reboot.Conditional));

            // Create the instruction with all the required vector on proper type
            // This pattern is used so you cannot create an instruction without being forced to respect the specifications.
            var reboot = new Reboot(id, instructionDisplayName, m_mediator, timeoutVector, forceVector, conditionalVector);
            return reboot;
        }
    }
}
