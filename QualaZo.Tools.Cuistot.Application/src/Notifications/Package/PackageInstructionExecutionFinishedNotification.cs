using System;

namespace QualaZo.Tools.Cuistot.Application.Notifications.Package
{
    /// <summary>
    /// Notification that notifies that the execution of an instruction has finished.
    /// </summary>
    public class PackageInstructionExecutionFinishedNotification : PackageNotification
    {
        /// <summary>
        /// Gets or sets the identifier of the instruction.
        /// </summary>
        public int InstructionId { get; set; }

        /// <summary>
        /// Gets or sets the execution index of the instruction, the point from which a paused execution resumes.
        /// </summary>
        public int InstructionIndex { get; set; }

        /// <summary>
        /// Gets or sets the identifier of the package execution.
        /// </summary>
        public Guid PackageExecutionId { get; set; }
    }
}
