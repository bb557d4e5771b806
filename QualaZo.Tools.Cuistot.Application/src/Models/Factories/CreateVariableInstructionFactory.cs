/*
 * Builds a CreateVariable instruction from Name and Value vectors, both read as strings after the
 * argument check; unlike the file system factories here it takes no mediator.
 */
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Variable;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
    public class CreateVariableInstructionFactory : InstructionFactory
    {
        public CreateVariableInstructionFactory()
        { 
        }

        public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
        {
            var vectorArgs = InstructionFactoryHelpers.GetVectorSpecifications<CreateVariable>();
            InstructionFactoryHelpers.CheckFactoryArguments<CreateVariable>(vectorArgs, arguments);

            var name = InstructionFactoryHelpers.GetVariableVector<string, CreateVariable>(vectorArgs, arguments, "Name");
            var val = InstructionFactoryHelpers.GetVariableVector<string, CreateVariable>(vectorArgs, arguments, "Value");

            // Name and Value both reach the instruction as string vectors; no conversion of their
            // content is done in this factory.
            return new CreateVariable(id, instructionDisplayName, name, val);
        }
    }
}
