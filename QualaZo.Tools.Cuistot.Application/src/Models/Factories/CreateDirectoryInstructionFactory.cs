/*
 * Builds a CreateDirectory instruction whose single Path vector is read after the argument check
 * on the CreateDirectory vector specifications; the injected mediator goes to the instruction
 * unchanged.
 */
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.FileSystem;
using QualaZo.Tools.Cuistot.Application.Models.Variable;
using MediatR;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
    public class CreateDirectoryInstructionFactory : InstructionFactory
    {
        private readonly IMediator m_mediator;

        public CreateDirectoryInstructionFactory(IMediator mediator)
        {
            m_mediator = mediator;
        }

        public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
        {
            // The type argument must stay CreateDirectory in all three helper calls so the
            // specifications, check and read describe the same instruction.
            var vectorArgs = InstructionFactoryHelpers.GetVectorSpecifications<CreateDirectory>();
            InstructionFactoryHelpers.CheckFactoryArguments<CreateDirectory>(vectorArgs, arguments);

            var path = InstructionFactoryHelpers.GetVariableVector<string, CreateDirectory>(vectorArgs, arguments, "Path");

            return new CreateDirectory(id, instructionDisplayName, path, m_mediator);
        }
    }
}
