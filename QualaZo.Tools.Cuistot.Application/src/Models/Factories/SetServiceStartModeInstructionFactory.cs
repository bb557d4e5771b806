using System.Collections.Generic;
using QualaZo.Tools.Cuistot.Application.Enumerations;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Service;
using QualaZo.Tools.Cuistot.Application.Models.Variable;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
	public class SetServiceStartModeInstructionFactory : InstructionFactory
	{
		private readonly IMediator m_mediator;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="mediator">A <see cref="IMediator" /> to be passed on to each instruction.</param>
		public SetServiceStartModeInstructionFactory(IMediator mediator)
		{
			m_mediator = mediator;
		}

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
			var vectorSpecifications = InstructionFactoryHelpers.GetVectorSpecifications<SetServiceStartMode>();

			InstructionFactoryHelpers.CheckFactoryArguments<SetServiceStartMode>(vectorSpecifications, arguments);

			var serviceName = InstructionFactoryHelpers.GetVariableVector<string, SetServiceStartMode>(vectorSpecifications, arguments, "Name");
			var startMode = InstructionFactoryHelpers.GetVariableVector<StartMode, SetServiceStartMode>(vectorSpecifications, arguments, "StartMode");

			return new SetServiceStartMode(
				id,
				instructionDisplayName,
				serviceName,
				startMode,
				m_mediator);
		}
	}
}
