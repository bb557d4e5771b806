/*
 * Assigns a new value to a run-time variable as an instruction step. ExecuteAsync resolves the new
 * value, reads the variable's current value for a trace, publishes the new value through the
 * execution context and traces it again; both traces pass through StringHelpers.FormatAndTruncate.
 */
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Common.Helpers;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Models.Variable
{
    public class SetVariableValue : BaseInstruction
    {
        public SetVariableValue(int entityId, string description, IVariableVector<string> name, IVariableVector<string> newValue)
            : base(entityId, description)
        {
            Name = name;
            NewValue = newValue;
        }

        /// <summary>
        /// The name of the variable to set.
        /// </summary>
        [VectorSpec("The name of the variable to set.")]
        public IVariableVector<string> Name { get; }

        /// <summary>
        /// The new value of the variable.
        /// </summary>
        [VectorSpec("The new value of the variable.", optional: true)]
        public IVariableVector<string> NewValue { get; }

        public override Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            return Task.CompletedTask;
        }

        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            // The name is the raw configured text, '$' included, used as the variable name without
            // resolution.
            var name = Name.ValueAtRest;
            var newValue = await NewValue.GetValueAsync(executionContext).ConfigureAwait(false);

            // The current value is read only for the trace, yet a $GLOBAL_ name not handled by
            // GetVariableValueAsync throws here, before anything is published.
            var currentValue = await executionContext.GetVariableValueAsync(name).ConfigureAwait(false);

            executionContext.Trace($"Variable '{name}' current value is {StringHelpers.FormatAndTruncate(currentValue)}.");
            await executionContext.UpdateOrCreateVectorAsync(name, newValue).ConfigureAwait(false);
            executionContext.Trace($"Variable '{name}' value is now {StringHelpers.FormatAndTruncate(newValue)}.");
        }
    }
}
