/*
 * Turns a string-keyed argument map into a CreateRegistrySubKey instruction. The arguments are
 * checked against the vector specifications taken from that instruction type. Then the SubKey,
 * Hive and ApplyForAllUsers vectors are read by property name, with Hive typed as the Hive
 * enumeration and ApplyForAllUsers as bool. They are passed with the injected mediator to the
 * instruction's constructor.
 */
using QualaZo.Tools.Cuistot.Application.Enumerations;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Factories;
using QualaZo.Tools.Cuistot.Application.Windows.Models.Registry;

using MediatR;

using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Windows.Factories
{
  public class CreateRegistrySubKeyInstructionFactory
    : InstructionFactory
  {
    private readonly IMediator m_mediator;

    public CreateRegistrySubKeyInstructionFactory(IMediator mediator)
    {
      m_mediator = mediator;
    }

    public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
    {
      var vectorSpec = InstructionFactoryHelpers.GetVectorSpecifications<CreateRegistrySubKey>();

      // The check runs before any vector is read, so the extraction below works on arguments
      // already checked against the same specification.
      InstructionFactoryHelpers.CheckFactoryArguments<CreateRegistrySubKey>(vectorSpec, arguments);

      var subkey = InstructionFactoryHelpers.GetVariableVector<string, CreateRegistrySubKey>(vectorSpec, arguments, nameof(CreateRegistrySubKey.SubKey));
      var hive = InstructionFactoryHelpers.GetVariableVector<Hive, CreateRegistrySubKey>(vectorSpec, arguments, nameof(CreateRegistrySubKey.Hive));
      var applyForAllUsersVector = InstructionFactoryHelpers.GetVariableVector<bool, CreateRegistrySubKey>(vectorSpec, arguments, nameof(CreateRegistrySubKey.ApplyForAllUsers));

      // The constructor takes hive before subkey, which is the reverse of the reads above, and the
      // mediator goes last.
      var instruction = new CreateRegistrySubKey(id, instructionDisplayName, hive, subkey, applyForAllUsersVector, m_mediator);

      return instruction;
    }
  }
}
