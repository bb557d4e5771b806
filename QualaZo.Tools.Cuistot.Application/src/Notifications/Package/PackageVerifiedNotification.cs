using QualaZo.Tools.Cuistot.Domain.Infrastructure;

namespace QualaZo.Tools.Cuistot.Application.Notifications.Package
{
    /// <summary>
    /// Notification that notifies that the package has been downloaded and verified
    /// (meaning the checksums pass).
    /// </summary>
    public class PackageVerifiedNotification : PackageNotification
    {
        /// <summary>
        /// Gets or sets a <see cref="bool">value</see> determining
        /// if the package can be uninstalled.
        /// </summary>
        public bool CanBeUninstalled { get; set; }

        /// <summary>
        /// Gets or sets a <see cref="bool">value</see> indicating
        /// if the package is a hotfix.
        /// </summary>
        public bool IsHotFix { get; set; }

        /// <summary>
        /// Gets or sets the name of the package.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the version of the package.
        /// </summary>
        public string Version { get; set; }
        
        /// <summary>
        /// Gets or sets the description of the package.
        /// </summary>
        public string Description { get; set; }
    }
}
