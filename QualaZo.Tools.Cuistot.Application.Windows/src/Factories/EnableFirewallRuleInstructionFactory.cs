using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Factories;
using QualaZo.Tools.Cuistot.Application.Windows.Models.Firewall;
using MediatR;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Windows.Factories
{
    /// <summary>
    /// Provides a way to create a new EnableFirewallRule instruction from an argument dictionary.
    /// </summary>
    public class EnableFirewallRuleInstructionFactory : InstructionFactory // Don't change name, it's used with reflection
    {
        /// <summary>
        /// The MediatR mediator.
        /// </summary>
        private readonly IMediator m_mediator;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="mediator">The MediatR mediator.</param>
        public EnableFirewallRuleInstructionFactory(IMediator mediator)
        {
            m_mediator = mediator;
        }

        /// <summary>
        /// Create an instruction from this factory.
        /// </summary>
        /// <param name="id">Id of the instruction.</param>
        /// <param name="instructionDisplayName">The name of the instruction.</param>
        /// <param name="arguments">The argument dictionary.</param>
        /// <returns>The created instruction.</returns>
        public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
        {
            var vectorSpecifications = InstructionFactoryHelpers.GetVectorSpecifications<EnableFirewallRule>();

            InstructionFactoryHelpers.CheckFactoryArguments<EnableFirewallRule>(vectorSpecifications, arguments);

            var name = InstructionFactoryHelpers.GetVariableVector<string, EnableFirewallRule>(vectorSpecifications, arguments, "Name");
            var enabled = InstructionFactoryHelpers.GetVariableVector<bool, EnableFirewallRule>(vectorSpecifications, arguments, "Enabled");          
          
            return new EnableFirewallRule(
                id,
                instructionDisplayName,
                name,
                enabled,
                m_mediator);
        }
    }
}
