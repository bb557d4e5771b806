/*
 * Writes a step's typed result into a job variable via the execution context.
 */
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Common.Helpers;
using QualaZo.Tools.Cuistot.Common.Helpers;
using System;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Models.Instructions
{
    public abstract class BaseInstructionWithOutput<T> : BaseInstruction, IInstructionWithOutput<T>
    {
        public abstract IVariableVector<T> Output { get; }

        protected BaseInstructionWithOutput(int entityId, string description) : base(entityId, description)
        {
        }

        /// <summary>
        /// Derived steps call this once they have a result; the variable named by
        /// Output.ValueAtRest is read first, then overwritten or created.
        /// </summary>
        protected async Task ApplyOutputValueAsync(IInstructionExecutionContext executionContext, T newValue)
        {
            var variableName = Output.ValueAtRest;

            // The read must come before the update below, or the first trace would show the new
            // value.
            var oldVariableValue = await executionContext.GetVariableValueAsync(variableName).ConfigureAwait(false);
            executionContext.Trace($"Variable '{variableName}' current value is {oldVariableValue.FormatAndTruncate(50)}.");

            // The value is serialized by Output, and this same serialized text is both stored and
            // traced.
            var serializedValue = Output.SerializeValue(newValue);
            await executionContext.UpdateOrCreateVectorAsync(variableName, serializedValue).ConfigureAwait(false);

            executionContext.Trace($"Variable '{variableName}' value is now {serializedValue.FormatAndTruncate(50)}.");
        }
    }
}
