using System;
using QualaZo.Tools.Cuistot.Domain.Infrastructure;

namespace QualaZo.Tools.Cuistot.Application.Notifications.Package
{
    /// <summary>
    /// Notification that notifies that the execution of a package has started.
    /// </summary>
    public class PackageExecutionStartedNotification : PackageNotification
    {
        /// <summary>
        /// Gets or sets the identifier of the package execution.
        /// </summary>
        public Guid PackageExecutionId { get; set; }
    }
}
