using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Factories;
using QualaZo.Tools.Cuistot.Application.Windows.Models.Miscellaneous;
using MediatR;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Windows.Factories
{
    /// <summary>
    /// Provides a way to create a new MountExt2 instruction from an argument dictionary.
    /// </summary>
    public class MountExt2InstructionFactory : InstructionFactory // Don't change name, it's used with reflection
    {
        /// <summary>
        /// The Name of the instruction.
        /// </summary>
        public const string Name = "MountExt2";
        
        /// <summary>
        /// The documentation of the instruction.
        /// </summary>
        public const string Documentation = "This Instruction can be used to Mount an EXT2 drive into Windows.";

        /// <summary>
        /// The instruction argument description.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> ArgumentDescription = new Dictionary<string, string>
        {
            {"DriveIndex", "The index of the Drive to mount. i.e. `0`"},
            {"PartitionIndex", "The index of the Partition to mount.i.e. `1`"},
            {"MountLetter", "The letter of the mounted drive.i.e. `F`"}
        };

        /// <summary>
        /// The instruction signatures.
        /// </summary>
        public static readonly IReadOnlyCollection<string> Signatures = new List<string>
        {
            $"{MountExt2InstructionFactory.Name} \"Description\" DriveIndex: PartitionIndex: MountLetter:"
        };

        /// <summary>
        /// The MediatR mediator.
        /// </summary>
        private readonly IMediator m_mediator;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="mediator">The MediatR mediator.</param>
        public MountExt2InstructionFactory(IMediator mediator)
        {
            m_mediator = mediator;
        }
        public override IInstruction CreateInstruction(
            int id,
            string instructionDisplayName,
            IDictionary<string, string> arguments)
        {
            var vectorSpecifications = InstructionFactoryHelpers.GetVectorSpecifications<MountExt2>();

            InstructionFactoryHelpers.CheckFactoryArguments<MountExt2>(vectorSpecifications, arguments);

            var driveIndex = InstructionFactoryHelpers.GetVariableVector<int, MountExt2>(vectorSpecifications, arguments, "DriveIndex");
            var partitionIndex = InstructionFactoryHelpers.GetVariableVector<int, MountExt2>(vectorSpecifications, arguments, "PartitionIndex");
            var mountLetter = InstructionFactoryHelpers.GetVariableVector<string, MountExt2>(vectorSpecifications, arguments, "MountLetter");
            
            return new MountExt2(
                id,
                instructionDisplayName,
                driveIndex,
                partitionIndex,
                mountLetter,
                m_mediator);
        }
    }
}
