using System.Collections.Generic;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.String;
using QualaZo.Tools.Cuistot.Application.Models.Variable;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
	public class StringReplaceInstructionFactory : InstructionFactory
	{
		/// <inheritdoc />
		/// <summary>
		/// Creates an instruction from the specified arguments.
		/// </summary>
		/// <param name="id">The id of the instruction.</param>
		/// <param name="instructionDisplayName">The description of the instruction.</param>
		/// <param name="arguments">A set of arguments to be used when creating the instruction. The arguments will be validated for mandatory arguments.</param>
		/// <returns>An instruction.</returns>
		/// <exception cref="InvalidArgumentsException">If arguments are invalid or duplicated.</exception>
		public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
		{
			var vectorSpecifications = InstructionFactoryHelpers.GetVectorSpecifications<StringReplace>();

			InstructionFactoryHelpers.CheckFactoryArguments<StringReplace>(vectorSpecifications, arguments);

			var source = InstructionFactoryHelpers.GetVariableVector<string, StringReplace>(vectorSpecifications, arguments, "Source");
			var match = InstructionFactoryHelpers.GetVariableVector<string, StringReplace>(vectorSpecifications, arguments, "Match");
			var replaceWith = InstructionFactoryHelpers.GetVariableVector<string, StringReplace>(vectorSpecifications, arguments, "ReplaceWith");
			var output = InstructionFactoryHelpers.GetVariableVector<string, StringReplace>(vectorSpecifications, arguments, "Output");

			return new StringReplace(
				id,
				instructionDisplayName,
				source,
				match,
				replaceWith,
				output);
		}
	}
}
