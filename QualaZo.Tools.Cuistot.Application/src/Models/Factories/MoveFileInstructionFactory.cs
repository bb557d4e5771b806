using MediatR;
using System.Collections.Generic;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.FileSystem;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
    /// <inheritdoc />
    public class MoveFileInstructionFactory : InstructionFactory
    {
        /// <summary>
        /// Documentation for this instruction.
        /// </summary>
        public const string Documentation = "This instruction will move and/or rename a file.";

        /// <summary>
        /// Name of the instruction
        /// </summary>
        public const string Name = nameof(MoveFile);

        /// <summary>
        /// Descriptions for this instruction arguments.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> ArgumentDescription = new Dictionary<string, string>()
        {
            { nameof(MoveFile.Source), "The source path of the file to move and/or rename. (Mandatory)" },
            { nameof(MoveFile.Destination), "The destination path where the file will be moved. (Mandatory)" },
            { nameof(MoveFile.Overwrite), "A bool that represents if an existing file of the same name at destination should be overwritten. (Optional)" }
        };

        /// <summary>
        /// Signatures for this instruction.
        /// </summary>
        public static readonly IReadOnlyCollection<string> Signatures = new List<string>()
        {
            $"{Name} \"Description\" {nameof(MoveFile.Source)}: {nameof(MoveFile.Destination)}:",
            $"{Name} \"Description\" {nameof(MoveFile.Source)}: {nameof(MoveFile.Destination)}: {nameof(MoveFile.Overwrite)}:"
        };

        private readonly IMediator m_mediator;

        /// <summary>
        /// Default ctor.
        /// </summary>
        /// <param name="mediator"></param>
        public MoveFileInstructionFactory(IMediator mediator)
        {
            m_mediator = mediator;
        }

        /// <inheritdoc />
        public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
        {
            // Get the specs from the instruction type Vector.
            var specifications = InstructionFactoryHelpers.GetVectorSpecifications<MoveFile>();
            // Check the specs based on the arguments (mandatory, optional, default value)
            specifications.CheckFactoryArguments<MoveFile>(arguments);

            // Create the VariableVector for arguments, based on the specifications metadata (defined on the instruction_type)
            var sourceVector = specifications.GetVariableVector<string, MoveFile>(arguments, nameof(MoveFile.Source));
            var destinationVector = specifications.GetVariableVector<string, MoveFile>(arguments, nameof(MoveFile.Destination));
            var overwriteVector = specifications.GetVariableVector<bool, MoveFile>(arguments, nameof(MoveFile.Overwrite));

            // Create the instruction with all the required vector on proper type
            // This pattern is used so you cannot create an instruction without being forced to respect the specifications.
            var moveFile = new MoveFile(id, instructionDisplayName, sourceVector, destinationVector, overwriteVector, m_mediator);
            return moveFile;
        }
    }
}
