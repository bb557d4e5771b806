using System;
using QualaZo.Tools.Cuistot.Domain.Infrastructure;

namespace QualaZo.Tools.Cuistot.Application.Notifications.Package
{
    /// <summary>
    /// Notification that notifies that the execution of an package is skipped.
    /// </summary>
    public class PackageSkippedNotification : PackageNotification
    {
        /// <summary>
        /// Gets or set the identifier of the package execution.
        /// </summary>
        public Guid PackageExecutionId { get; set; }

        /// <summary>
        /// Gets or sets the reason why the package has been skipped.
        /// </summary>
        public string Reason { get; set; }
    }
}
