/*
 * Sets up a run-time variable as an instruction step: ExecuteAsync takes the name as configured,
 * resolves the optional initial value and passes both to the execution context's
 * UpdateOrCreateVectorAsync, which publishes a vector-updated notification.
 */
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Models.Variable
{
    /// <summary>
    /// This instruction creates a variable at run-time.
    /// </summary>
    [InstructionSpec("CreateVariable", "This instruction creates a variable at run-time.")]
    public class CreateVariable : BaseInstruction
    {
        public CreateVariable(int entityId, string description, IVariableVector<string> name, IVariableVector<string> value = null)
            : base(entityId, description)
        {
            Name = name;
            Value = value;
        }

        /// <summary>
        /// The name of the variable to create.
        /// </summary>
        [VectorSpec("The name of the variable to create.")]
        public IVariableVector<string> Name { get; }

        /// <summary>
        /// The default value of the new variable.
        /// </summary>
        [VectorSpec("The default value of the new variable.", optional: true)]
        public IVariableVector<string> Value { get; }

        public override Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            return Task.CompletedTask;
        }

        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            // ValueAtRest is the raw configured text, so the name is used as written, '$'
            // included, and is never looked up as a variable the way GetValueAsync would do.
            var resolvedName = Name.ValueAtRest;
            // Value is optional and defaults to null in the constructor, so a missing vector
            // publishes a null value instead of throwing.
            var resolvedValue = Value == null ? null : await Value.GetValueAsync(executionContext).ConfigureAwait(false);

            await executionContext.UpdateOrCreateVectorAsync(resolvedName, resolvedValue).ConfigureAwait(false);
            executionContext.Trace($"Variable '{resolvedName}' has been created.");
        }
    }
}
