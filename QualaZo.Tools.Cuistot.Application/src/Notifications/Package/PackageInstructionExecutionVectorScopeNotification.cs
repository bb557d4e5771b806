using System;

namespace QualaZo.Tools.Cuistot.Application.Notifications.Package
{
    /// <summary>
    /// Base of notifications that notify about scoping for Vector values.
    /// </summary>
    public abstract class PackageInstructionExecutionVectorScopeNotification : PackageNotification
    {
        /// <summary>
        /// Gets or sets the identifier of the package execution.
        /// </summary>
        public Guid PackageExecutionId { get; set; }

        /// <summary>
        /// Gets the new scope.
        /// </summary>
        public string Scope { get; set; }
    }
}
