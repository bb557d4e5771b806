/*
 * Evaluates a string comparison as a boolean instruction. Both strings are lowercased first, so
 * case never matters. ExecuteAsync resolves the input, comparing, type and invert vectors from the
 * execution context, then picks one of four match modes. It XORs the match with the invert flag
 * and writes the result through ApplyOutputValueAsync. CheckupAsync does no validation.
 */
using System;
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;

namespace QualaZo.Tools.Cuistot.Application.Models.Comparison
{
	public class CompareInput : BaseInstructionWithOutput<bool>
	{
		public enum CompareType
		{
			Contains,
			StartsWith,
			EndsWith,
			Equals
		};

		[VectorSpec("The input value to use in comparison.", "Input", false)]
		public IVariableVector<string> Input { get; }

		[VectorSpec("The input value will be compared to this argument.", "Comparing", false)]
		public IVariableVector<string> Comparing { get; }

		/// <inheritdoc />
		[VectorSpec("The boolean answer.", "Output", false)]
		public override IVariableVector<bool> Output { get; }

		[VectorSpec("The type of comparison to be done", "Type", false)]
		public IVariableVector<CompareType> Type { get; }

		[VectorSpec("Invert the boolean output.", true, "false", false, "Invert")]
		public IVariableVector<bool> Invert { get; }

		public CompareInput(int entityId, string description, IVariableVector<string> input, IVariableVector<string> comparing, IVariableVector<CompareType> type, IVariableVector<bool> output,
			IVariableVector<bool> invert)
			: base(entityId, description)
		{
			Input = input;
			Comparing = comparing;
			Output = output;
			Type = type;
			Invert = invert;
		}

		/// <inheritdoc />
		public override Task CheckupAsync(IInstructionExecutionContext executionContext)
		{
			return Task.CompletedTask;
		}

		/// <inheritdoc />
		public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
		{
			var input = await Input.GetValueAsync(executionContext).ConfigureAwait(false);
			var comparing = await Comparing.GetValueAsync(executionContext).ConfigureAwait(false);

			var type = await Type.GetValueAsync(executionContext).ConfigureAwait(false);

			var invert = await Invert.GetValueAsync(executionContext).ConfigureAwait(false);

			bool result;
			// The vectors are resolved at run time, so the mode can change between executions. A
			// null input or comparing string throws when ToLower is called on it.
			switch (type)
			{
				case CompareType.Contains:
					result = Contains(input, comparing);
					break;
				case CompareType.StartsWith:
					result = StartsWith(input, comparing);
					break;
				case CompareType.EndsWith:
					result = EndsWith(input, comparing);
					break;
				case CompareType.Equals:
					// This call binds to the private Equals(string, string) below rather than
					// object.Equals(object, object), because string parameters are the better
					// match.
					result = Equals(input, comparing);
					break;
				default:
					// This is reached only for a CompareType value outside the four named members,
					// such as an integer cast to the enum.
					throw new ArgumentOutOfRangeException();
			}

			// Invert flips the match: with true ^ true the result is false, and with false ^ true
			// it is true. For example, "Service.EXE" EndsWith "exe" matches (true); with Invert
			// set, the output is false.
			var finalResult = result ^ invert;

			await ApplyOutputValueAsync(executionContext, finalResult).ConfigureAwait(false);
		}

		private static bool Contains(string input, string comparing)
		{
			// Both sides go through culture-sensitive ToLower before the ordinary comparison. An
			// empty comparing string makes Contains, StartsWith and EndsWith return true.
			return input.ToLower().Contains(comparing.ToLower());
		}

		private static bool EndsWith(string input, string comparing)
		{
			return input.ToLower().EndsWith(comparing.ToLower());
		}

		private static bool Equals(string input, string comparing)
		{
			return input.ToLower().Equals(comparing.ToLower());
		}

		private static bool StartsWith(string input, string comparing)
		{
			return input.ToLower().StartsWith(comparing.ToLower());
		}
	}
}
