using System.Collections.Generic;
using QualaZo.Tools.Cuistot.Application.Enumerations;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Service;
using QualaZo.Tools.Cuistot.Application.Models.Variable;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
	/// <inheritdoc />
	public class WaitForServiceStatusInstructionFactory : InstructionFactory
	{
		private readonly IMediator m_mediator;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="mediator">A <see cref="IMediator" /> to be passed on to each instruction.</param>
		public WaitForServiceStatusInstructionFactory(IMediator mediator)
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
			var vectorSpecifications = InstructionFactoryHelpers.GetVectorSpecifications<WaitForServiceStatus>();

			InstructionFactoryHelpers.CheckFactoryArguments<WaitForServiceStatus>(vectorSpecifications, arguments);

			var serviceName = InstructionFactoryHelpers.GetVariableVector<string, WaitForServiceStatus>(vectorSpecifications, arguments, "Name");
			var timeout = InstructionFactoryHelpers.GetVariableVector<int, WaitForServiceStatus>(vectorSpecifications, arguments, "Timeout");
			var serviceState = InstructionFactoryHelpers.GetVariableVector<ServiceState, WaitForServiceStatus>(vectorSpecifications, arguments, "ExpectedState");

			return new WaitForServiceStatus(
				id,
				instructionDisplayName,
				serviceName,
				serviceState,
				timeout,
				m_mediator);
		}
	}
}
