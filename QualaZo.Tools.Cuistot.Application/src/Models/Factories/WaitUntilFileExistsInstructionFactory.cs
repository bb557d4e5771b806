/*
 * Builds WaitUntilFileExists instructions from parsed arguments. It checks the dictionary against
 * the vector specifications declared on the instruction type. It then creates a string Path
 * vector, a bool Exists vector and an int Timeout vector, and passes them with the factory's
 * mediator to the instruction.
 */
using System.Collections.Generic;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.FileSystem;
using QualaZo.Tools.Cuistot.Application.Models.Variable;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
	public class WaitUntilFileExistsInstructionFactory : InstructionFactory
	{
		private readonly IMediator m_mediator;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="mediator">A <see cref="IMediator" /> to be passed on to each instruction.</param>
		public WaitUntilFileExistsInstructionFactory(IMediator mediator)
		{
			m_mediator = mediator;
		}

		/// <inheritdoc />
		public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
		{
			var vectorSpecifications = InstructionFactoryHelpers.GetVectorSpecifications<WaitUntilFileExists>();

			// This check must precede the GetVariableVector calls so invalid arguments are
			// rejected before any vector is built.
			InstructionFactoryHelpers.CheckFactoryArguments<WaitUntilFileExists>(vectorSpecifications, arguments);

			var path = InstructionFactoryHelpers.GetVariableVector<string, WaitUntilFileExists>(vectorSpecifications, arguments, "Path");
			var exists = InstructionFactoryHelpers.GetVariableVector<bool, WaitUntilFileExists>(vectorSpecifications, arguments, "Exists");
			var timeout = InstructionFactoryHelpers.GetVariableVector<int, WaitUntilFileExists>(vectorSpecifications, arguments, "Timeout");

			return new WaitUntilFileExists(
				id,
				instructionDisplayName,
				path,
				exists,
				timeout,
				m_mediator);
		}
	}
}
