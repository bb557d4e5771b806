using MediatR;
using System.Collections.Generic;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.FileSystem;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
    /// <inheritdoc />
    public class ReadFileInstructionFactory : InstructionFactory
    {
        /// <summary>
        /// Documentation for this instruction.
        /// </summary>
        public const string Documentation = "This instruction will read a file.";

        /// <summary>
        /// Name of the instruction
        /// </summary>
        public const string Name = nameof(ReadFile);

        /// <summary>
        /// Descriptions for this instruction arguments.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> ArgumentDescription = new Dictionary<string, string>()
        {
            { nameof(ReadFile.Path), "The path of the file to read." }
        };

        /// <summary>
        /// Signatures for this instruction.
        /// </summary>
        public static readonly IReadOnlyCollection<string> Signatures = new List<string>()
        {
            $"{Name} \"Description\" {nameof(ReadFile.Path)}:"
        };

        private readonly IMediator m_mediator;

        /// <summary>
        /// Default ctor.
        /// </summary>
        /// <param name="mediator"></param>
        public ReadFileInstructionFactory(IMediator mediator)
        {
            m_mediator = mediator;
        }

        /// <inheritdoc />
        public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
        {
            // Get the specs from the instruction type Vector.
            var specifications = InstructionFactoryHelpers.GetVectorSpecifications<ReadFile>();
            // Check the specs based on the arguments (mandatory, optional, default value)
            specifications.CheckFactoryArguments<ReadFile>(arguments);

            // Create the VariableVector for arguments, based on the specifications metadata (defined on the instruction_type)
            var pathVector = specifications.GetVariableVector<string, ReadFile>(arguments, nameof(ReadFile.Path));
            var outputVector = specifications.GetVariableVector<string, ReadFile>(arguments, nameof(ReadFile.Output));

            // Create the instruction with all the required vector on proper type
            // This pattern is used so you cannot create an instruction without being forced to respect the specifications.
            var readFile = new ReadFile(id, instructionDisplayName, pathVector, outputVector, m_mediator);
            return readFile;
        }
    }
}
