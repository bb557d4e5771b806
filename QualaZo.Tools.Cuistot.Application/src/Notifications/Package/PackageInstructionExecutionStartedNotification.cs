using System;

namespace QualaZo.Tools.Cuistot.Application.Notifications.Package
{
    /// <summary>
    /// Notification that notifies that the execution of an instruction has started.
    /// </summary>
    public class PackageInstructionExecutionStartedNotification : PackageNotification
    {
        /// <summary>
        /// Gets or sets the description for the instruction.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the identifier of the instruction.
        /// </summary>
        public int InstructionId { get; set; }

        /// <summary>
        /// Gets or sets the identifier of the package execution.
        /// </summary>
        public Guid PackageExecutionId { get; set; }
    }
}
