/*
 * Builds a DeleteRegistryKey instruction from a string-keyed argument map. It takes the vector
 * specifications of that instruction type, checks the arguments against them, then reads Name,
 * SubKey, Hive and ApplyForAllUsers as typed vectors by property name. Those vectors and the
 * injected mediator are handed to the instruction's constructor.
 */
using QualaZo.Tools.Cuistot.Application.Enumerations;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Factories;
using QualaZo.Tools.Cuistot.Application.Windows.Models.Registry;

using MediatR;

using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Windows.Factories
{
  public class DeleteRegistryKeyInstructionFactory
    : InstructionFactory
  {
    private readonly IMediator m_mediator;

    public DeleteRegistryKeyInstructionFactory(IMediator mediator)
    {
      m_mediator = mediator;
    }

    public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
    {
      var vectorSpec = InstructionFactoryHelpers.GetVectorSpecifications<DeleteRegistryKey>();

      InstructionFactoryHelpers.CheckFactoryArguments<DeleteRegistryKey>(vectorSpec, arguments);

      // Each nameof keeps the lookup key tied to the instruction's property name, so renaming a
      // property also renames the key looked up here.
      var name = InstructionFactoryHelpers.GetVariableVector<string, DeleteRegistryKey>(vectorSpec, arguments, nameof(DeleteRegistryKey.Name));
      var subkey = InstructionFactoryHelpers.GetVariableVector<string, DeleteRegistryKey>(vectorSpec, arguments, nameof(DeleteRegistryKey.SubKey));
      var hive = InstructionFactoryHelpers.GetVariableVector<Hive, DeleteRegistryKey>(vectorSpec, arguments, nameof(DeleteRegistryKey.Hive));
      var applyForAllUsersVector = InstructionFactoryHelpers.GetVariableVector<bool, DeleteRegistryKey>(vectorSpec, arguments, nameof(DeleteRegistryKey.ApplyForAllUsers));

      // The positional order is hive, subkey, name. The two string vectors could be swapped and
      // still compile, so this order must match the constructor by hand.
      var instruction = new DeleteRegistryKey(id, instructionDisplayName, hive, subkey, name, applyForAllUsersVector, m_mediator);

      return instruction;
    }
  }
}
