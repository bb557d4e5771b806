/*
 * Builds a DirectoryExists instruction from a string Path vector and a bool Output vector, read in
 * that order after the argument check, and gives it the injected mediator.
 */
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.FileSystem;
using QualaZo.Tools.Cuistot.Application.Models.Variable;
using MediatR;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
    public class DirectoryExistsInstructionFactory : InstructionFactory
    {
        private readonly IMediator m_mediator;

        public DirectoryExistsInstructionFactory(IMediator mediator)
        {
            m_mediator = mediator;
        }

        public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
        {
            var vectorArgs = InstructionFactoryHelpers.GetVectorSpecifications<DirectoryExists>();
            InstructionFactoryHelpers.CheckFactoryArguments<DirectoryExists>(vectorArgs, arguments);

            var path = InstructionFactoryHelpers.GetVariableVector<string, DirectoryExists>(vectorArgs, arguments, "Path");
            // Output is fetched from the argument dictionary just like an input, with bool as its
            // type argument; the factory writes nothing to it.
            var output = InstructionFactoryHelpers.GetVariableVector<bool, DirectoryExists>(vectorArgs, arguments, "Output");

            return new DirectoryExists(id, instructionDisplayName, path, output, m_mediator);
        }
    }
}
