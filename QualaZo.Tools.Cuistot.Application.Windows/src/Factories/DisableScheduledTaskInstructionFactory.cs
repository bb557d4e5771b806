using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Factories;
using QualaZo.Tools.Cuistot.Application.Windows.Models.Miscellaneous;
using MediatR;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Windows.Factories
{
    /// <summary>
    /// Provides a way to create a new DisableScheduledTask from an argument dictionary
    /// </summary>
    public class DisableScheduledTaskInstructionFactory : InstructionFactory // don't change the name, it's used with reflection
    {
        /// <summary>
        /// The Mediatr mediator object
        /// </summary>
        private readonly IMediator m_mediator;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="mediator">The mediatr mediator object</param>
        public DisableScheduledTaskInstructionFactory(IMediator mediator)
        {
            m_mediator = mediator;
        }

        /// <summary>
        /// Creates a DisableScheduledTask instruction from the argument dictionary
        /// </summary>
        /// <param name="id">Id of the instruction.</param>
        /// <param name="instructionDisplayName">The name of the instruction.</param>
        /// <param name="arguments">The argument dictionary.</param>
        /// <returns>The created instruction.</returns>
        public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
        {
            var vectorSpecifications = InstructionFactoryHelpers.GetVectorSpecifications<DisableScheduledTask>();

            InstructionFactoryHelpers.CheckFactoryArguments<DisableScheduledTask>(vectorSpecifications, arguments);

            var taskName = InstructionFactoryHelpers.GetVariableVector<string, DisableScheduledTask>(vectorSpecifications, arguments, "TaskName");

            return new DisableScheduledTask(
                id,
                instructionDisplayName,
                taskName,
                m_mediator);
        }
    }
}
