using MediatR;
using System.Collections.Generic;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Process;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
    /// <inheritdoc />
    public class KillProcessInstructionFactory : InstructionFactory
    {
        /// <summary>
        /// Documentation for this instruction.
        /// </summary>
        public const string Documentation = "This instruction will kill a process.";

        /// <summary>
        /// Name of the instruction
        /// </summary>
        public const string Name = nameof(KillProcess);

        /// <summary>
        /// Descriptions for this instruction arguments.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> ArgumentDescription = new Dictionary<string, string>()
        {
            { nameof(KillProcess.ImageName), "The image name of the process to kill." }
        };

        /// <summary>
        /// Signatures for this instruction.
        /// </summary>
        public static readonly IReadOnlyCollection<string> Signatures = new List<string>()
        {
            $"{Name} \"Description\" {nameof(KillProcess.ImageName)}:"
        };

        private readonly IMediator m_mediator;

        /// <summary>
        /// Default ctor.
        /// </summary>
        /// <param name="mediator"></param>
        public KillProcessInstructionFactory(IMediator mediator)
        {
            m_mediator = mediator;
        }

        /// <inheritdoc />
        public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
        {
            // Get the specs from the instruction type Vector.
            var specifications = InstructionFactoryHelpers.GetVectorSpecifications<KillProcess>();
            // Check the specs based on the arguments (mandatory, optional, default value)
            specifications.CheckFactoryArguments<KillProcess>(arguments);

            // Create the VariableVector for arguments, based on the specifications metadata (defined on the instruction_type)
            var imageNameVector = specifications.GetVariableVector<string, KillProcess>(arguments, nameof(KillProcess.ImageName));

            // Create the instruction with all the required vector on proper type
            // This pattern is used so you cannot create an instruction without being forced to respect the specifications.
            var killProcess = new KillProcess(id, instructionDisplayName, imageNameVector, m_mediator);
            return killProcess;
        }
    }
}
