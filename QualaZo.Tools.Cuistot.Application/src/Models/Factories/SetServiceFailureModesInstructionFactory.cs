/*
 * Turns parsed script arguments into a SetServiceFailureModes instruction. CreateInstruction reads
 * the vector specifications declared on the instruction type and checks the argument dictionary
 * against them. It then builds four string vectors and passes them, with the shared mediator, to
 * the instruction's constructor. The static Name, Documentation, Signatures and
 * ArgumentDescription members only hold descriptive usage text.
 */
using System.Collections.Generic;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Service;
using QualaZo.Tools.Cuistot.Application.Models.Variable;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
	public class SetServiceFailureModesInstructionFactory : InstructionFactory
	{
		public const string Documentation = "This instruction will set a service failure modes.";
		public const string Name = "SetServiceFailureModes";

		/// <summary>
		/// The same mediator instance is handed to every instruction this factory creates.
		/// </summary>
		private readonly IMediator m_mediator;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="mediator">A <see cref="IMediator" /> to be passed on to each instruction.</param>
		public SetServiceFailureModesInstructionFactory(IMediator mediator)
		{
			m_mediator = mediator;
		}

		/// <summary>
		/// The single signature expands to SetServiceFailureModes "Description" followed by the
		/// Name:, Reset:, Command: and Actions: arguments.
		/// </summary>
		public static readonly IReadOnlyCollection<string> Signatures = new List<string>
		{
			$"{Name} \"Description\" Name: Reset: Command: Actions:"
		};

		/// <inheritdoc />
		public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
		{
			var vectorSpecifications = InstructionFactoryHelpers.GetVectorSpecifications<SetServiceFailureModes>();

			// Validation runs before any vector is built, so a bad argument set fails before any
			// vector or instruction is created.
			InstructionFactoryHelpers.CheckFactoryArguments<SetServiceFailureModes>(vectorSpecifications, arguments);

			var serviceName = InstructionFactoryHelpers.GetVariableVector<string, SetServiceFailureModes>(vectorSpecifications, arguments, "Name");
			// Reset and Actions are read as plain strings, so this factory does no parsing of
			// periods or failure actions.
			var resetPeriod = InstructionFactoryHelpers.GetVariableVector<string, SetServiceFailureModes>(vectorSpecifications, arguments, "Reset");
			var restartCommand = InstructionFactoryHelpers.GetVariableVector<string, SetServiceFailureModes>(vectorSpecifications, arguments, "Command");
			var failureStrings = InstructionFactoryHelpers.GetVariableVector<string, SetServiceFailureModes>(vectorSpecifications, arguments, "Actions");

			return new SetServiceFailureModes(
				id,
				instructionDisplayName,
				serviceName,
				resetPeriod,
				restartCommand,
				failureStrings,
				m_mediator);
		}

		/// <summary>
		/// The keys match the argument names read in CreateInstruction and listed in the signature.
		/// </summary>
		public static readonly IReadOnlyDictionary<string, string> ArgumentDescription = new Dictionary<string, string>
		{
			{"Name", "The name of the service with the failure modes to change."},
			{"Reset", "The length of time without error that reset the number of failures."},
			{"Command", "A command to be run when the service fails."},
			{"Actions", "Actions to be taken after failures and when to take them."}
		};
	}
}
