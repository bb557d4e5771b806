using System.Collections.Generic;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Service;
using QualaZo.Tools.Cuistot.Application.Models.Variable;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
	public class SetServiceStatusInstructionFactory : InstructionFactory
	{
		private readonly IMediator m_mediator;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="mediator">A <see cref="IMediator" /> to be passed on to each instruction.</param>
		public SetServiceStatusInstructionFactory(IMediator mediator)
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
			var vectorSpecifications = InstructionFactoryHelpers.GetVectorSpecifications<SetServiceStatus>();

			InstructionFactoryHelpers.CheckFactoryArguments<SetServiceStatus>(vectorSpecifications, arguments);

			var serviceName = InstructionFactoryHelpers.GetVariableVector<string, SetServiceStatus>(vectorSpecifications, arguments, "Name");
			var wantRunning = InstructionFactoryHelpers.GetVariableVector<bool, SetServiceStatus>(vectorSpecifications, arguments, "WantRunning");
			var serviceTimeout = InstructionFactoryHelpers.GetVariableVector<int, SetServiceStatus>(vectorSpecifications, arguments, "ServiceTimeoutSeconds");

			return new SetServiceStatus(
				id,
				instructionDisplayName,
				serviceName,
				wantRunning,
				serviceTimeout,
				m_mediator);
		}
	}
}
