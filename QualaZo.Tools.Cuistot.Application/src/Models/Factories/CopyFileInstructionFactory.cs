/*
 * Builds a CopyFile instruction from parsed arguments: it gets the CopyFile vector specifications,
 * runs the argument check on them, then reads Source, Destination and Overwrite as vectors. The
 * check comes first so no vector is read from an unchecked dictionary.
 */
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.FileSystem;
using QualaZo.Tools.Cuistot.Application.Models.Variable;
using MediatR;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
    public class CopyFileInstructionFactory : InstructionFactory
    {
        /// <summary>
        /// Set once in the constructor and never reassigned.
        /// </summary>
        private readonly IMediator m_mediator;

        public CopyFileInstructionFactory(IMediator mediator)
        {
            m_mediator = mediator;
        }

        public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
        {
            var vectorArgs = InstructionFactoryHelpers.GetVectorSpecifications<CopyFile>();
            InstructionFactoryHelpers.CheckFactoryArguments<CopyFile>(vectorArgs, arguments);

            var source = InstructionFactoryHelpers.GetVariableVector<string, CopyFile>(vectorArgs, arguments, "Source");
            var destination = InstructionFactoryHelpers.GetVariableVector<string, CopyFile>(vectorArgs, arguments, "Destination");
            var overwrite = InstructionFactoryHelpers.GetVariableVector<bool, CopyFile>(vectorArgs, arguments, "Overwrite");

            // The same injected mediator is shared by every CopyFile this factory creates.
            return new CopyFile(id, instructionDisplayName, source, destination, overwrite, m_mediator);
        }
    }
}
