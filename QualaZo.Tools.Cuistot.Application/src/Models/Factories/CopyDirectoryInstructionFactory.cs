/*
 * Describes the CopyDirectory instruction through static documentation, argument descriptions and
 * a usage signature, and builds it from parsed arguments. CreateInstruction gets the CopyDirectory
 * vector specifications, runs the argument check, reads Source, Destination, CopySubDirectories
 * and Overwrite, and hands them to the instruction with the injected mediator.
 */
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.FileSystem;
using QualaZo.Tools.Cuistot.Application.Models.Variable;
using MediatR;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
    public class CopyDirectoryInstructionFactory : InstructionFactory
    {
        /// <summary>
        /// Injected once and passed on unchanged to every CopyDirectory this factory builds.
        /// </summary>
        private readonly IMediator m_mediator;

        public CopyDirectoryInstructionFactory(IMediator mediator)
        {
            m_mediator = mediator;
        }

        public const string Documentation = "This instruction will copy a directory from a source path to a destination path.";
        public const string Name = "CopyDirectory";

        /// <summary>
        /// The keys match the four names read in CreateInstruction; renaming a key means changing
        /// it in both places.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> ArgumentDescription = new Dictionary<string, string>()
        {
            { "Source", "The path of the source directory to copy." },
            { "Destination", "The destination path of the directory to copy." },
            { "CopySubDirectories", "Enable copying the sub directories" },
            { "Overwrite", "A bool that represent whether or not the destination files should be overwritten" }
        };

        /// <summary>
        /// Evaluates to CopyDirectory "Description" Source: Destination: CopySubDirectories:
        /// Overwrite:, with the Name constant as first word.
        /// </summary>
        public static readonly IReadOnlyCollection<string> Signatures = new List<string>
        {
            $"{CopyDirectoryInstructionFactory.Name} \"Description\" Source: Destination: CopySubDirectories: Overwrite:"
        };

        public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
        {
            var vectorArgs = InstructionFactoryHelpers.GetVectorSpecifications<CopyDirectory>();
            // Runs before any vector is read, so the reads below only see the dictionary after it
            // has been checked.
            InstructionFactoryHelpers.CheckFactoryArguments<CopyDirectory>(vectorArgs, arguments);

            var source = InstructionFactoryHelpers.GetVariableVector<string, CopyDirectory>(vectorArgs, arguments, "Source");
            var destination = InstructionFactoryHelpers.GetVariableVector<string, CopyDirectory>(vectorArgs, arguments, "Destination");
            var copySubDirectories = InstructionFactoryHelpers.GetVariableVector<bool, CopyDirectory>(vectorArgs, arguments, "CopySubDirectories");
            var overwrite = InstructionFactoryHelpers.GetVariableVector<bool, CopyDirectory>(vectorArgs, arguments, "Overwrite");

            return new CopyDirectory(id, instructionDisplayName, source, destination, copySubDirectories, overwrite, m_mediator);
        }
    }
}
