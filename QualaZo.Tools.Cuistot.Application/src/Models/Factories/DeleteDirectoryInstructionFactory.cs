/*
 * Documents the DeleteDirectory instruction and builds it from a string Path vector and a bool
 * Recursive vector, both read after the argument check on the DeleteDirectory specifications. The
 * mediator injected in the constructor is handed to each DeleteDirectory built.
 */
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.FileSystem;
using QualaZo.Tools.Cuistot.Application.Models.Variable;
using MediatR;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
    public class DeleteDirectoryInstructionFactory : InstructionFactory
    {
        /// <summary>
        /// Shared by every DeleteDirectory this factory builds.
        /// </summary>
        private readonly IMediator m_mediator;

        public DeleteDirectoryInstructionFactory(IMediator mediator)
        {
            m_mediator = mediator;
        }

        public const string Documentation = "This instruction will delete a directory.";
        public const string Name = "DeleteDirectory";

        /// <summary>
        /// The word Mandatory in these texts is description only; whether a missing key fails
        /// depends on the helper calls in CreateInstruction.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> ArgumentDescription = new Dictionary<string, string>()
        {
            { "Path", "The path of the directory to delete. Mandatory" },
            { "Recursive", "A bool that represent whether or not the files inside the directory should be deleted recursively. Mandatory" }
        };

        /// <summary>
        /// Evaluates to DeleteDirectory "Description" Path: Recursive:.
        /// </summary>
        public static readonly IReadOnlyCollection<string> Signatures = new List<string>
        {
            $"{DeleteDirectoryInstructionFactory.Name} \"Description\" Path: Recursive:"
        };

        public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
        {
            var vectorArgs = InstructionFactoryHelpers.GetVectorSpecifications<DeleteDirectory>();
            InstructionFactoryHelpers.CheckFactoryArguments<DeleteDirectory>(vectorArgs, arguments);

            var path = InstructionFactoryHelpers.GetVariableVector<string, DeleteDirectory>(vectorArgs, arguments, "Path");
            // Recursive is requested with bool as its type argument, while Path uses string.
            var recursive = InstructionFactoryHelpers.GetVariableVector<bool, DeleteDirectory>(vectorArgs, arguments, "Recursive");

            return new DeleteDirectory(id, instructionDisplayName, path, recursive, m_mediator);
        }
    }
}
