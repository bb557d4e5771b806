using MediatR;
using System.Collections.Generic;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.FileSystem;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
    /// <inheritdoc />
    public class MoveDirectoryInstructionFactory : InstructionFactory
    {
        /// <summary>
        /// Documentation for this instruction.
        /// </summary>
        public const string Documentation = "This instruction will move a directory from a source path to a destination path.";

        /// <summary>
        /// Name of the instruction
        /// </summary>
        public const string Name = nameof(MoveDirectory);

        /// <summary>
        /// Descriptions for this instruction arguments.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> ArgumentDescription = new Dictionary<string, string>()
        {
            { nameof(MoveDirectory.Source), "The path of the source directory to move." },
            { nameof(MoveDirectory.Destination), "The destination path of the directory to move." }
        };

        /// <summary>
        /// Signatures for this instruction.
        /// </summary>
        public static readonly IReadOnlyCollection<string> Signatures = new List<string>()
        {
            $"{Name} \"Description\" {nameof(MoveDirectory.Source)}: {nameof(MoveDirectory.Destination)}:"
        };

        private readonly IMediator m_mediator;

        /// <summary>
        /// Default ctor.
        /// </summary>
        /// <param name="mediator"></param>
        public MoveDirectoryInstructionFactory(IMediator mediator)
        {
            m_mediator = mediator;
        }

        /// <inheritdoc />
        public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
        {
            // Get the specs from the instruction type Vector.
            var specifications = InstructionFactoryHelpers.GetVectorSpecifications<MoveDirectory>();
            // Check the specs based on the arguments (mandatory, optional, default value)
            specifications.CheckFactoryArguments<MoveDirectory>(arguments);

            // Create the VariableVector for arguments, based on the specifications metadata (defined on the instruction_type)
            var sourceVector = specifications.GetVariableVector<string, MoveDirectory>(arguments, nameof(MoveDirectory.Source));
            var destinationVector = specifications.GetVariableVector<string, MoveDirectory>(arguments, nameof(MoveDirectory.Destination));

            // Create the instruction with all the required vector on proper type
            // This pattern is used so you cannot create an instruction without being forced to respect the specifications.
            var moveDirectory = new MoveDirectory(id, instructionDisplayName, sourceVector, destinationVector, m_mediator);
            return moveDirectory;
        }
    }
}
