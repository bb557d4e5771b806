/*
 * Builds an AddBootFirmwareEntry instruction from a string-keyed argument map. It first reads the
 * vector specifications declared on that instruction type. It then checks the arguments against
 * them and pulls typed vectors for SetFirst, EntryName and BootLoaderPath by property name.
 * Finally it hands those vectors, with the injected mediator, to the instruction's constructor.
 */
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Factories;
using QualaZo.Tools.Cuistot.Application.Windows.Models.BootManager;

using MediatR;

using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Windows.Factories
{
  public class AddBootFirmwareEntryInstructionFactory
    : InstructionFactory
  {
    /// <summary>
    /// The factory never calls this itself. It passes the mediator to each instruction it builds,
    /// so the instruction can send its process requests when it executes.
    /// </summary>
    private readonly IMediator m_mediator;

    public AddBootFirmwareEntryInstructionFactory(IMediator mediator)
    {
      m_mediator = mediator;
    }

    public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
    {
      var vectorSpec = InstructionFactoryHelpers.GetVectorSpecifications<AddBootFirmwareEntry>();

      InstructionFactoryHelpers.CheckFactoryArguments<AddBootFirmwareEntry>(vectorSpec, arguments);

      var setFirst = InstructionFactoryHelpers.GetVariableVector<bool, AddBootFirmwareEntry>(vectorSpec, arguments, nameof(AddBootFirmwareEntry.SetFirst));
      var entryName = InstructionFactoryHelpers.GetVariableVector<string, AddBootFirmwareEntry>(vectorSpec, arguments, nameof(AddBootFirmwareEntry.EntryName));
      var bootLoaderPath = InstructionFactoryHelpers.GetVariableVector<string, AddBootFirmwareEntry>(vectorSpec, arguments, nameof(AddBootFirmwareEntry.BootLoaderPath));

      // The constructor takes the mediator first, then entryName, bootLoaderPath and setFirst.
      // That differs from the order the vectors are read above.
      var instruction = new AddBootFirmwareEntry(m_mediator, id, instructionDisplayName, entryName, bootLoaderPath, setFirst);

      return instruction;
    }
  }
}
