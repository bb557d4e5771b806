/*
 * Instruction that disables a scheduled task. When it executes, it resolves the task name against
 * the execution context and sends it to the mediator in a DisableScheduledTaskRequest, and
 * whichever handler is registered for that request does the work.
 */
using System.Threading.Tasks;

using MediatR;

using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Windows.Requests.Misc;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;

namespace QualaZo.Tools.Cuistot.Application.Windows.Models.Miscellaneous
{
    /// <summary>
    ///     The class DisableScheduledTask.
    /// </summary>
    /// <seealso cref="BaseInstruction" />
    public class DisableScheduledTask : BaseInstruction
    {
        [VectorSpec("The name of the task to disable.", "TaskName", false)]
        public IVariableVector<string> TaskName { get; }

        /// <summary>
        /// Mediator supplied through the constructor; in this class it is the only path to the
        /// handler that disables the task.
        /// </summary>
        private readonly IMediator m_mediator;

        public DisableScheduledTask(int entityId, string description, 
            IVariableVector<string> taskName, 
            IMediator mediator)
            : base(entityId, description)
        {
            TaskName = taskName;
            m_mediator = mediator;
        }

        /// <summary>
        /// No pre-execution checks are made here; the task name is only resolved, and so only
        /// validated by its vector, when ExecuteAsync runs.
        /// </summary>
        public override Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            return Task.CompletedTask;
        }

        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            var taskName = await TaskName.GetValueAsync(executionContext).ConfigureAwait(false);

            await m_mediator.Send(new DisableScheduledTaskRequest()
            {
                TaskName = taskName
            }).ConfigureAwait(false);
        }
    }
}
