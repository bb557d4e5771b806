/*
 * Builds a GetComputerName instruction whose only vector is a string Output, read after the
 * argument check, and passes the injected mediator to it.
 */
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Host;
using QualaZo.Tools.Cuistot.Application.Models.Variable;
using MediatR;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
    public class GetComputerNameInstructionFactory : InstructionFactory
    {
        private readonly IMediator m_mediator;

        public GetComputerNameInstructionFactory(IMediator mediator)
        {
            m_mediator = mediator;
        }

        public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
        {
            var vectorArgs = InstructionFactoryHelpers.GetVectorSpecifications<GetComputerName>();
            InstructionFactoryHelpers.CheckFactoryArguments<GetComputerName>(vectorArgs, arguments);
            // Output is the sole key read here; it uses string as its type argument, unlike the
            // bool Output of the existence checks.
            var output = InstructionFactoryHelpers.GetVariableVector<string, GetComputerName>(vectorArgs, arguments, "Output");

            return new GetComputerName(id, instructionDisplayName, output, m_mediator);
        }
    }
}
