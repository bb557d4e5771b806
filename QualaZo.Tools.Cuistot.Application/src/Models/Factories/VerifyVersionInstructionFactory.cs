using System;
using System.Collections.Generic;
using System.Linq;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Comparison;
using QualaZo.Tools.Cuistot.Application.Models.Variable;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
	public class VerifyVersionInstructionFactory : InstructionFactory
	{
		/// <inheritdoc />
		/// <summary>
		/// Creates an instruction from the specified arguments.
		/// </summary>
		/// <param name="id">The id of the instruction.</param>
		/// <param name="instructionDisplayName">The description of the instruction.</param>
		/// <param name="arguments">A set of arguments to be used when creating the instruction. The arguments will be validated for mandatory arguments.</param>
		/// <returns>An instruction.</returns>
		/// <exception cref="InvalidArgumentsException">If arguments are invalid.</exception>
		public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
		{
			var vectorSpecifications = InstructionFactoryHelpers.GetVectorSpecifications<VerifyVersion>();

			foreach (var compareType in Enum.GetValues(typeof(VerifyVersion.CompareType)).Cast<VerifyVersion.CompareType>())
			{
				var enumArgument = GetOptionalArgument(compareType.ToString(), arguments, null);

				if (enumArgument == null) continue;

				arguments.Add("Type", compareType.ToString());
				break;
			}

			InstructionFactoryHelpers.CheckFactoryArguments<VerifyVersion>(vectorSpecifications, arguments);

			var typeVector = InstructionFactoryHelpers.GetVariableVector<VerifyVersion.CompareType, VerifyVersion>(vectorSpecifications, arguments, "Type");
			var outputVector = InstructionFactoryHelpers.GetVariableVector<bool, VerifyVersion>(vectorSpecifications, arguments, "Output");
			var inputVector = InstructionFactoryHelpers.GetVariableVector<Version, VerifyVersion>(vectorSpecifications, arguments, "Input");
			var comparedToVector = InstructionFactoryHelpers.GetVariableVector<Version, VerifyVersion>(vectorSpecifications, arguments, "ComparedTo");

			//Check if a "Between" comparison is made. If so much make sure the mandatory "Include" argument is given.
			var staticType = typeVector.GetAtRestValue();
			if (staticType == VerifyVersion.CompareType.Between)
			{
				//Validate "Include" value
				var domainType = GetMandatoryArgument(staticType.ToString(), arguments, typeof(VerifyVersion));
				arguments.Add("Include", domainType);
			}

			var includeBounds = InstructionFactoryHelpers.GetVariableVector<VerifyVersion.IncludeBounds, VerifyVersion>(vectorSpecifications, arguments, "Include");
			var lowerBound = InstructionFactoryHelpers.GetVariableVector<Version, VerifyVersion>(vectorSpecifications, arguments, "LowerBound");
			var higherBound = InstructionFactoryHelpers.GetVariableVector<Version, VerifyVersion>(vectorSpecifications, arguments, "HigherBound");

			return new VerifyVersion(
				id,
				instructionDisplayName,
				inputVector,
				comparedToVector,
				typeVector,
				outputVector,
				lowerBound,
				higherBound,
				includeBounds);
		}
	}
}
