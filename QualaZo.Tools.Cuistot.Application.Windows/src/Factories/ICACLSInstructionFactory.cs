/*
 * Builds an ICACLS instruction from a dictionary of named string arguments. CreateInstruction
 * fetches the vector specifications for ICACLS and checks the arguments against them. It then
 * reads seven values by name, each as the type given in the first generic argument, and passes
 * them with the stored mediator to the ICACLS constructor. The specifications are fetched once and
 * shared by the check and every read.
 */
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Factories;
using QualaZo.Tools.Cuistot.Application.Windows.Models.Miscellaneous;
using MediatR;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Windows.Factories
{
    /// <summary>
    /// Provides a way to create a new ICACLS instruction from an argument dictionary.
    /// </summary>
    public class ICACLSInstructionFactory : InstructionFactory // Don't change name, it's used with reflection
    {
        /// <summary>
        /// The MediatR mediator.
        /// </summary>
        private readonly IMediator m_mediator;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="mediator">The MediatR mediator.</param>
        public ICACLSInstructionFactory(IMediator mediator)
        {
            m_mediator = mediator;
        }
        public override IInstruction CreateInstruction(
            int id,
            string instructionDisplayName,
            IDictionary<string, string> arguments)
        {
            var vectorSpecifications = InstructionFactoryHelpers.GetVectorSpecifications<ICACLS>();

            InstructionFactoryHelpers.CheckFactoryArguments<ICACLS>(vectorSpecifications, arguments);

            var path = InstructionFactoryHelpers.GetVariableVector<string, ICACLS>(vectorSpecifications, arguments, "Path");
            // Command is read as the Enumerations.Command enum, so its value picks one of the nine
            // operations that enum declares rather than staying a string.
            var command = InstructionFactoryHelpers.GetVariableVector<Enumerations.Command, ICACLS>(vectorSpecifications, arguments, "Command");
            var user = InstructionFactoryHelpers.GetVariableVector<string, ICACLS>(vectorSpecifications, arguments, "User");
            var permissions = InstructionFactoryHelpers.GetVariableVector<string, ICACLS>(vectorSpecifications, arguments, "Permissions");
            var integrityLevelOptions = InstructionFactoryHelpers.GetVariableVector<string, ICACLS>(vectorSpecifications, arguments, "IntegrityLevelOptions");
            var integrityLevel = InstructionFactoryHelpers.GetVariableVector<string, ICACLS>(vectorSpecifications, arguments, "IntegrityLevel");
            var traverse = InstructionFactoryHelpers.GetVariableVector<bool, ICACLS>(vectorSpecifications, arguments, "Traverse");

            // path, user, permissions, integrityLevelOptions and integrityLevel are all strings,
            // so the compiler cannot catch a reordering here; the order must match the ICACLS
            // constructor.
            return new ICACLS(
                id,
                instructionDisplayName,
                path,
                command,
                user,
                permissions,
                integrityLevelOptions,
                integrityLevel,
                traverse,
                m_mediator);
        }
    }
}
