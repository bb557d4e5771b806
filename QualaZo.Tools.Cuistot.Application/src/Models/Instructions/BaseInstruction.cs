/*
 * Common base for instructions: it stores the entity id and description passed by subclasses and
 * leaves CheckupAsync and ExecuteAsync abstract. Every concrete instruction therefore supplies
 * both, even when its checkup just returns a completed task.
 */
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Models.Instructions
{
    public abstract class BaseInstruction: IInstruction
    {
        public string Description { get; }
        public int EntityId { get; }

        protected BaseInstruction(int entityId, string description)
        {
            EntityId = entityId;
            Description = description;
        }

        public abstract Task CheckupAsync(IInstructionExecutionContext executionContext);

        public abstract Task ExecuteAsync(IInstructionExecutionContext executionContext);
    }
}
