/*
 * Documents the DeleteFile instruction and builds it from a single Path vector read after the
 * argument check, passing the injected mediator to the instruction.
 */
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.FileSystem;
using QualaZo.Tools.Cuistot.Application.Models.Variable;
using MediatR;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
    public class DeleteFileInstructionFactory : InstructionFactory
    {
        private readonly IMediator m_mediator;

        public DeleteFileInstructionFactory(IMediator mediator)
        {
            m_mediator = mediator;
        }

        /// <summary>
        /// Name is also the first word of the signature below.
        /// </summary>
        public const string Documentation = "This instruction will delete a file.";
        public const string Name = "DeleteFile";

        /// <summary>
        /// Path is the only described key and the only vector read in CreateInstruction.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> ArgumentDescription = new Dictionary<string, string>()
        {
            { "Path", "The path of the file to delete." }
        };

        /// <summary>
        /// Evaluates to DeleteFile "Description" Path:.
        /// </summary>
        public static readonly IReadOnlyCollection<string> Signatures = new List<string>()
        {
            $"{DeleteFileInstructionFactory.Name} \"Description\" Path:"
        };

        public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
        {
            var vectorArgs = InstructionFactoryHelpers.GetVectorSpecifications<DeleteFile>();
            // The check runs on the DeleteFile specifications fetched just above, before Path is
            // read.
            InstructionFactoryHelpers.CheckFactoryArguments<DeleteFile>(vectorArgs, arguments);

            var path = InstructionFactoryHelpers.GetVariableVector<string, DeleteFile>(vectorArgs, arguments, "Path");

            return new DeleteFile(id, instructionDisplayName, path, m_mediator);
        }
    }
}
