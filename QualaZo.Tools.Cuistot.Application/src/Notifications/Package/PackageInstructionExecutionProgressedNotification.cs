using System;

namespace QualaZo.Tools.Cuistot.Application.Notifications.Package
{
    /// <summary>
    /// Notification that notifies that the execution of an instruction has progressed.
    /// </summary>
    public class PackageInstructionExecutionProgressedNotification : PackageNotification
    {
        /// <summary>
        /// Gets or sets the new progression value. Ranges from 0d to 1.0d.
        /// </summary>
        public double NewProgress { get; set; }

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
