using System;

namespace QualaZo.Tools.Cuistot.Application.Notifications.Package
{
    /// <summary>
    /// Base of notifications that notify about revisions in Vector values.
    /// </summary>
    public abstract class PackageInstructionExecutionVectorValueNotification : PackageNotification
    {
        /// <summary>
        /// Gets or sets the identifier of the package execution.
        /// </summary>
        public Guid PackageExecutionId { get; set; }

        /// <summary>
        /// Name of the Vector.
        /// </summary>
        public string VectorName { get; set; }
    }
}
