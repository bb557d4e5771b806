using System.Collections.Generic;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Service;
using QualaZo.Tools.Cuistot.Application.Models.Variable;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
	public class UninstallServiceInstructionFactory : InstructionFactory
	{
		public const string Documentation = "This instruction will uninstall a service.";
		public const string Name = "UninstallService";

		private readonly IMediator m_mediator;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="mediator">A <see cref="IMediator" /> to be passed on to each instruction.</param>
		public UninstallServiceInstructionFactory(IMediator mediator)
		{
			m_mediator = mediator;
		}

		public static readonly IReadOnlyCollection<string> Signatures = new List<string>
		{
			$"{Name} \"Description\" Name:"
		};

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
			var vectorSpecifications = InstructionFactoryHelpers.GetVectorSpecifications<UninstallService>();

			InstructionFactoryHelpers.CheckFactoryArguments<UninstallService>(vectorSpecifications, arguments);

			var serviceName = InstructionFactoryHelpers.GetVariableVector<string, UninstallService>(vectorSpecifications, arguments, "Name");

			return new UninstallService(
				id,
				instructionDisplayName,
				serviceName,
				m_mediator);
		}

		public static readonly IReadOnlyDictionary<string, string> ArgumentDescription = new Dictionary<string, string>
		{
			{"Name", "The name of the service to uninstall."}
		};
	}
}
