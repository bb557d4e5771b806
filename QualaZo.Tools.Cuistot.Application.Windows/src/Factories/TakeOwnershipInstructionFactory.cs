/*
 * Builds a TakeOwnership instruction from a dictionary of named string arguments.
 * CreateInstruction fetches the vector specifications for TakeOwnership and checks the arguments
 * against them. It then reads seven values by name, each as the type given in the first generic
 * argument, and passes them with the stored mediator to the TakeOwnership constructor. The check
 * runs before any read, and all of them use the same specifications.
 */
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Factories;
using QualaZo.Tools.Cuistot.Application.Windows.Models.Miscellaneous;
using MediatR;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Windows.Factories
{
    /// <summary>
    /// Provides a way to create a new TakeOwnership instruction from an argument dictionary.
    /// </summary>
    public class TakeOwnershipInstructionFactory : InstructionFactory // Don't change name, it's used with reflection
    {
        /// <summary>
        /// The MediatR mediator.
        /// </summary>
        private readonly IMediator m_mediator;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="mediator">The MediatR mediator.</param>
        public TakeOwnershipInstructionFactory(IMediator mediator)
        {
            m_mediator = mediator;
        }
        public override IInstruction CreateInstruction(
            int id,
            string instructionDisplayName,
            IDictionary<string, string> arguments)
        {
            var vectorSpecifications = InstructionFactoryHelpers.GetVectorSpecifications<TakeOwnership>();

            InstructionFactoryHelpers.CheckFactoryArguments<TakeOwnership>(vectorSpecifications, arguments);

            var computerName = InstructionFactoryHelpers.GetVariableVector<string, TakeOwnership>(vectorSpecifications, arguments, "ComputerName");
            var userName = InstructionFactoryHelpers.GetVariableVector<string, TakeOwnership>(vectorSpecifications, arguments, "UserName");
            // Password is read like the other string arguments and goes straight into the
            // TakeOwnership constructor.
            var password = InstructionFactoryHelpers.GetVariableVector<string, TakeOwnership>(vectorSpecifications, arguments, "Password");
            var path = InstructionFactoryHelpers.GetVariableVector<string, TakeOwnership>(vectorSpecifications, arguments, "Path");
            var adminOwnership = InstructionFactoryHelpers.GetVariableVector<bool, TakeOwnership>(vectorSpecifications, arguments, "AdminOwnership");
            var recursive = InstructionFactoryHelpers.GetVariableVector<bool, TakeOwnership>(vectorSpecifications, arguments, "Recursive");
            // Confirmation is read as ConfirmEnum, so it is one of NoConfirm, TakeOwnership or
            // Skip.
            var confirmation = InstructionFactoryHelpers.GetVariableVector<Enumerations.ConfirmEnum, TakeOwnership>(vectorSpecifications, arguments, "Confirmation");

            // computerName, userName, password and path are all strings, so a reordering here
            // would compile without error; the order must match the TakeOwnership constructor.
            return new TakeOwnership(
                id,
                instructionDisplayName,
                computerName,
                userName,
                password,
                path,
                adminOwnership,
                recursive,
                confirmation,
                m_mediator);
        }
    }
}
