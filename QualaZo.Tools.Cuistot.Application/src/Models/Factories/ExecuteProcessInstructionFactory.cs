/*
 * Builds an ExecuteProcess instruction from four string vectors, Program, Arguments,
 * WorkingDirectory and ExitCodes, all read after the argument check on the ExecuteProcess
 * specifications, and passes the injected mediator along.
 */
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Process;
using QualaZo.Tools.Cuistot.Application.Models.Variable;
using MediatR;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
    public class ExecuteProcessInstructionFactory : InstructionFactory
    {
        private readonly IMediator m_mediator;

        public ExecuteProcessInstructionFactory(IMediator mediator)
        {
            m_mediator = mediator;
        }

        public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
        {
            var vectorArgs = InstructionFactoryHelpers.GetVectorSpecifications<ExecuteProcess>();
            InstructionFactoryHelpers.CheckFactoryArguments<ExecuteProcess>(vectorArgs, arguments);

            var program = InstructionFactoryHelpers.GetVariableVector<string, ExecuteProcess>(vectorArgs, arguments, "Program");
            // "Arguments" here is one key inside the dictionary also named arguments, not the
            // dictionary itself.
            var arg = InstructionFactoryHelpers.GetVariableVector<string, ExecuteProcess>(vectorArgs, arguments, "Arguments");
            var workingDirectory = InstructionFactoryHelpers.GetVariableVector<string, ExecuteProcess>(vectorArgs, arguments, "WorkingDirectory");
            // ExitCodes is read as a string vector; no parsing into numbers happens in this
            // factory.
            var exitCodes = InstructionFactoryHelpers.GetVariableVector<string, ExecuteProcess>(vectorArgs, arguments, "ExitCodes");

            return new ExecuteProcess(id, instructionDisplayName, program, arg, workingDirectory, exitCodes, m_mediator);
        }
    }
}
