/*
 * Builds a GetServiceState instruction from a string Name vector and an Output vector typed with
 * the ServiceState enumeration, both read after the argument check, and hands it the injected
 * mediator.
 */
using QualaZo.Tools.Cuistot.Application.Enumerations;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Service;
using QualaZo.Tools.Cuistot.Application.Models.Variable;
using MediatR;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
    public class GetServiceStateInstructionFactory : InstructionFactory
    {
        private readonly IMediator m_mediator;

        public GetServiceStateInstructionFactory(IMediator mediator)
        {
            m_mediator = mediator;
        }

        public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
        {
            var vectorArgs = InstructionFactoryHelpers.GetVectorSpecifications<GetServiceState>();
            // Runs before either read.
            InstructionFactoryHelpers.CheckFactoryArguments<GetServiceState>(vectorArgs, arguments);

            var name = InstructionFactoryHelpers.GetVariableVector<string, GetServiceState>(vectorArgs, arguments, "Name");
            // The Output vector uses ServiceState as its type argument, which is why the
            // Enumerations namespace is imported.
            var output = InstructionFactoryHelpers.GetVariableVector<ServiceState, GetServiceState>(vectorArgs, arguments, "Output");

            return new GetServiceState(id, instructionDisplayName, name, output, m_mediator);
        }
    }
}
