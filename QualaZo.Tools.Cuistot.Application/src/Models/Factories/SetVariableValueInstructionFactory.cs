using System.Collections.Generic;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Variable;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
	public class SetVariableValueInstructionFactory : InstructionFactory
	{
		/// <inheritdoc />
		/// <summary>
		/// Creates an instruction from the specified arguments.
		/// </summary>
		/// <param name="id">The id of the instruction.</param>
		/// <param name="instructionDisplayName">The description of the instruction.</param>
		/// <param name="arguments">A set of arguments to be used when creating the instruction. The arguments will be validated for mandatory arguments.</param>
		/// <returns>An instruction.</returns>
		/// <exception cref="InvalidArgumentsException">If arguments are invalid or there are duplicated.</exception>
		public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
		{
			var vectorSpecifications = InstructionFactoryHelpers.GetVectorSpecifications<SetVariableValue>();

			InstructionFactoryHelpers.CheckFactoryArguments<SetVariableValue>(vectorSpecifications, arguments);

			var variableVector = InstructionFactoryHelpers.GetVariableVector<string, SetVariableValue>(vectorSpecifications, arguments, "Name");
			var newVector = InstructionFactoryHelpers.GetVariableVector<string, SetVariableValue>(vectorSpecifications, arguments, "NewValue");

			return new SetVariableValue(
				id,
				instructionDisplayName,
				variableVector,
				newVector);
		}
	}
}
