using System.Collections.Generic;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.FileSystem;
using QualaZo.Tools.Cuistot.Application.Models.Variable;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
	public class WriteFileInstructionFactory : InstructionFactory
	{
		public const string Documentation = "This instruction will write in a file.";
		public const string Name = "WriteFile";

		private readonly IMediator m_mediator;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="mediator">A <see cref="IMediator" /> to be passed on to each instruction.</param>
		public WriteFileInstructionFactory(IMediator mediator)
		{
			m_mediator = mediator;
		}

		public static readonly IReadOnlyCollection<string> Signatures = new List<string>
		{
			$"{Name} \"Description\" Path: Content:",
			$"{Name} \"Description\" Path: Content: Append:"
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
			var vectorSpecifications = InstructionFactoryHelpers.GetVectorSpecifications<WriteFile>();

			InstructionFactoryHelpers.CheckFactoryArguments<WriteFile>(vectorSpecifications, arguments);

			var path = InstructionFactoryHelpers.GetVariableVector<string, WriteFile>(vectorSpecifications, arguments, "Path");
			var content = InstructionFactoryHelpers.GetVariableVector<string, WriteFile>(vectorSpecifications, arguments, "Content");
			var append = InstructionFactoryHelpers.GetVariableVector<bool, WriteFile>(vectorSpecifications, arguments, "Append");

			return new WriteFile(
				id,
				instructionDisplayName,
				path,
				content,
				append,
				m_mediator);
		}

		public static readonly IReadOnlyDictionary<string, string> ArgumentDescription = new Dictionary<string, string>
		{
			{"Path", "The path of the file to write into. (Mandatory)"},
			{"Content", "The content to write in the file. (Mandatory)"},
			{"Append", "A bool that represents if the content should be appended at the end of the file or overwrite the file. (Optional)"}
		};
	}
}
