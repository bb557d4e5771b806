/*
 * Documents the CreateFile instruction with static text, one argument description and a signature,
 * and builds it from a Path vector read after the argument check. The mediator given to the
 * constructor is passed to each CreateFile created.
 */
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.FileSystem;
using QualaZo.Tools.Cuistot.Application.Models.Variable;
using MediatR;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
    public class CreateFileInstructionFactory : InstructionFactory
    {
        private readonly IMediator m_mediator;

        public CreateFileInstructionFactory(IMediator mediator)
        {
            m_mediator = mediator;
        }

        public const string Documentation = "This instruction will create a file.";
        public const string Name = "CreateFile";

        /// <summary>
        /// Path is the only key here, matching the single vector read in CreateInstruction.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> ArgumentDescription = new Dictionary<string, string>() 
        {
            { "Path", "The path of the file to create." }
        };
        
        /// <summary>
        /// Evaluates to CreateFile "Description" Path:.
        /// </summary>
        public static readonly IReadOnlyCollection<string> Signatures = new List<string>
        {
            $"{CreateFileInstructionFactory.Name} \"Description\" Path:"
        };

        public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
        {
            var vectorArgs = InstructionFactoryHelpers.GetVectorSpecifications<CreateFile>();
            // Called before Path is read, so the read works on a checked dictionary.
            InstructionFactoryHelpers.CheckFactoryArguments<CreateFile>(vectorArgs, arguments);

            var path = InstructionFactoryHelpers.GetVariableVector<string, CreateFile>(vectorArgs, arguments, "Path");

            return new CreateFile(id, instructionDisplayName, path, m_mediator);
        }
    }
}
