using System;
using QualaZo.Tools.Cuistot.Domain.Infrastructure;

namespace QualaZo.Tools.Cuistot.Application.Notifications.Package
{
    /// <summary>
    /// Notification that notifies that the execution of a package progress.
    /// </summary>
    public class PackageExecutionProgressedNotification : PackageNotification
    {
        /// <summary>
        /// Gets or sets the identifier of the package execution.
        /// </summary>
        public Guid PackageExecutionId { get; set; }

        /// <summary>
        /// Gets or sets the new progress.
        /// </summary>
        public double NewProgress { get; set; }
    }
}
