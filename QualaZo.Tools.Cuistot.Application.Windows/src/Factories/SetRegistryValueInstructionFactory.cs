using QualaZo.Tools.Cuistot.Application.Enumerations;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Factories;
using QualaZo.Tools.Cuistot.Application.Windows.Models.Registry;
using MediatR;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Windows.Factories
{
    /// <summary>
    /// Provides a way to create a new SetRegistryValue instruction from an argument dictionary
    /// </summary>
    public class SetRegistryValueInstructionFactory : InstructionFactory // don't change the name, it's used with reflection
    {
        /// <summary>
        /// The MediatR mediator object
        /// </summary>
        private readonly IMediator m_mediator;

        /// <summary>
        /// Constructor of the Factory
        /// </summary>
        /// <param name="mediator">The mediatr mediator object</param>
        public SetRegistryValueInstructionFactory(IMediator mediator)
        {
            m_mediator = mediator;
        }

        /// <summary>
        /// Create an Instruction for a SetRegistryValue Object.
        /// </summary>
        /// <param name="id">Id of the instruction.</param>
        /// <param name="instructionDisplayName">The name of the instruction.</param>
        /// <param name="arguments">The argument dictionary.</param>
        /// <returns>The created instruction.</returns>
        public override IInstruction CreateInstruction(
            int id,
            string instructionDisplayName,
            IDictionary<string, string> arguments)
        {
            var vectorSpecifications = InstructionFactoryHelpers.GetVectorSpecifications<SetRegistryValue>();

            InstructionFactoryHelpers.CheckFactoryArguments<SetRegistryValue>(vectorSpecifications, arguments);

            var valueKind = InstructionFactoryHelpers.GetVariableVector<ValueKind, SetRegistryValue>(vectorSpecifications, arguments, "ValueKind");
            var value = InstructionFactoryHelpers.GetVariableVector<string, SetRegistryValue>(vectorSpecifications, arguments, "Value");
            var name = InstructionFactoryHelpers.GetVariableVector<string, SetRegistryValue>(vectorSpecifications, arguments, "Name");
            var subKey = InstructionFactoryHelpers.GetVariableVector<string, SetRegistryValue>(vectorSpecifications, arguments, "SubKey");
            var hive = InstructionFactoryHelpers.GetVariableVector<Hive, SetRegistryValue>(vectorSpecifications, arguments, "Hive");
            var allUsers = InstructionFactoryHelpers.GetVariableVector<bool, SetRegistryValue>(vectorSpecifications, arguments, "ApplyForAllUsers");

            return new SetRegistryValue(id, instructionDisplayName, hive, subKey, name, value, valueKind, allUsers, m_mediator);
        }
    }
}
