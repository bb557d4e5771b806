/*
 * Builds a FileExists instruction from a string Path vector and a bool Output vector, both read
 * after the argument check, and gives it the mediator injected in the constructor.
 */
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.FileSystem;
using QualaZo.Tools.Cuistot.Application.Models.Variable;
using MediatR;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
    public class FileExistsInstructionFactory : InstructionFactory
    {
        private readonly IMediator m_mediator;

        public FileExistsInstructionFactory(IMediator mediator)
        {
            m_mediator = mediator;
        }

        public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
        {
            var vectorArgs = InstructionFactoryHelpers.GetVectorSpecifications<FileExists>();
            InstructionFactoryHelpers.CheckFactoryArguments<FileExists>(vectorArgs, arguments);

            var path = InstructionFactoryHelpers.GetVariableVector<string, FileExists>(vectorArgs, arguments, "Path");
            // Output uses bool as its type argument while Path uses string; the factory only reads
            // it from the dictionary.
            var output = InstructionFactoryHelpers.GetVariableVector<bool, FileExists>(vectorArgs, arguments, "Output");

            return new FileExists(id, instructionDisplayName, path, output, m_mediator);
        }
    }
}
