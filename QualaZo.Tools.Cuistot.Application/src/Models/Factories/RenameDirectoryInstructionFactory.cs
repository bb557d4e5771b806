using MediatR;
using System.Collections.Generic;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.FileSystem;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
    /// <inheritdoc />
    public class RenameDirectoryInstructionFactory : InstructionFactory
    {
        private readonly IMediator m_mediator;

        /// <summary>
        /// Default ctor.
        /// </summary>
        /// <param name="mediator"></param>
        public RenameDirectoryInstructionFactory(IMediator mediator)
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
            var specifications = InstructionFactoryHelpers.GetVectorSpecifications<RenameDirectory>();
            // Check the specs based on the arguments (mandatory, optional, default value)
            specifications.CheckFactoryArguments<RenameDirectory>(arguments);

            // Create the VariableVector for arguments, based on the specifications metadata (defined on the instruction_type)
            var pathVector = specifications.GetVariableVector<string, RenameDirectory>(arguments, nameof(RenameDirectory.Path));
            var newPathVector = specifications.GetVariableVector<string, RenameDirectory>(arguments, nameof(RenameDirectory.NewPath));

            // Create the instruction with all the required vector on proper type
            // This pattern is used so you cannot create an instruction without being forced to respect the specifications.
            var renameDirectory = new RenameDirectory(id, instructionDisplayName, pathVector, newPathVector, m_mediator);
            return renameDirectory;
        }
    }
}
