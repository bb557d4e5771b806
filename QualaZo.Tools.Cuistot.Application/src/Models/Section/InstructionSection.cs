/*
 * Container instruction that keeps child instructions in insertion order and exposes them
 * read-only. Its own ExecuteAsync does nothing. CheckupAsync calls the overridable
 * VerifySectionConditionAsync and throws ConditionsNotMetInstructionException when it returns
 * true. The base version always returns false, so a plain section is never skipped;
 * ConditionalSection overrides that check.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Exceptions;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;

namespace QualaZo.Tools.Cuistot.Application.Models.Section
{
    public class InstructionSection: BaseInstruction, IInstructionSection
    {
        private readonly List<IInstruction> m_instructions;

        public IReadOnlyCollection<IInstruction> Children => m_instructions.AsReadOnly();

        public InstructionSection(int entityId, string description) : base(entityId, description)
        {
            m_instructions = new List<IInstruction>();
        }

        public void Add(IInstruction instruction)
        {
            m_instructions.Add(instruction);
        }

        public override async Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            var conditionMet = await VerifySectionConditionAsync(executionContext).ConfigureAwait(false);
            if (conditionMet) throw new ConditionsNotMetInstructionException("Section skipped because of conditions not met.");
        }

        public override Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Counts every descendant, and a nested section counts as one itself plus its contents.
        /// For example, children [A, S{B, C}] give 1 + (2 + 1) = 4.
        /// </summary>
        public int CountChildrenRecursive()
        {
            var count = 0;
            foreach (var child in Children)
            {
                if (child is IInstructionSection childSection)
                {
                    count += childSection.CountChildrenRecursive() + 1;
                    continue;
                }
                count++;
            }
            return count;
        }

        /// <summary>
        /// Returning true means the section is skipped; the base returns false.
        /// </summary>
        protected virtual Task<bool> VerifySectionConditionAsync(IInstructionExecutionContext executionContext)
        {
            return Task.FromResult(false);
        }
    }
}
