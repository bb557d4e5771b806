using System.Collections.Generic;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Host;
using QualaZo.Tools.Cuistot.Application.Models.Variable;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
	/// <inheritdoc />
	public class ShutdownInstructionFactory : InstructionFactory
	{
		private readonly IMediator m_mediator;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="mediator">A <see cref="IMediator" /> to be passed on to each instruction.</param>
		public ShutdownInstructionFactory(IMediator mediator)
		{
			m_mediator = mediator;
		}

		/// <inheritdoc />
		/// <summary>
		/// Creates an instruction from the specified arguments.
		/// </summary>
		/// <param name="id">The id of the instruction.</param>
		/// <param name="instructionDisplayName">The Description of the instruction.</param>
		/// <param name="arguments">A set of arguments to be used when creating the instruction. The arguments will be validated for mandatory arguments.</param>
		/// <returns>An instruction.</returns>
		/// <exception cref="InvalidArgumentsException">If arguments are invalid.</exception>
		public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
		{
			var vectorSpecifications = InstructionFactoryHelpers.GetVectorSpecifications<Shutdown>();

			InstructionFactoryHelpers.CheckFactoryArguments<Shutdown>(vectorSpecifications, arguments);

			var comment = InstructionFactoryHelpers.GetVariableVector<int, Shutdown>(vectorSpecifications, arguments, "Timeout");
			var force = InstructionFactoryHelpers.GetVariableVector<bool, Shutdown>(vectorSpecifications, arguments, "Force");
			var conditional = InstructionFactoryHelpers.GetVariableVector<bool, Shutdown>(vectorSpecifications, arguments, "Conditional");

			return new Shutdown(
				id,
				instructionDisplayName,
				m_mediator,
				comment,
				force,
				conditional);
		}
	}
}
