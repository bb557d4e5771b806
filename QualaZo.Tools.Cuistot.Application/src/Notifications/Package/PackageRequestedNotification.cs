using System;
using QualaZo.Tools.Cuistot.Domain.Infrastructure;

namespace QualaZo.Tools.Cuistot.Application.Notifications.Package
{
    /// <summary>
    /// Notification that notifies of a package to be downloaded.
    /// </summary>
    public class PackageRequestedNotification : PackageNotification
    {
        /// <summary>
        /// Gets or sets the identifier of the cookbook.
        /// </summary>
        public Guid CookbookId { get; set; }

        /// <summary>
        /// Name of the package.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Version of the package (e.g. 17.4.123)
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// Source URI of the package, acceptable schemes are: file
        /// </summary>
        public string SourceUri { get; set; }
    }
}
