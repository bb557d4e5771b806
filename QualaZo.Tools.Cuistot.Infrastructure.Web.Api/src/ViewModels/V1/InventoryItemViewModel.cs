using System;

namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.ViewModels.V1
{
    /// <summary>
    /// This object represents a package version and all the information related
    /// to the loaded files and/or system components (fingerprint/firmware).
    /// </summary>
    public class InventoryItemViewModel
    {
        /// <summary>
        /// Indicates when the cached item was last updated.
        /// </summary>
        public DateTimeOffset LastUpdate { get; set; }

        /// <summary>
        /// Indicates that the inventory item is hidden to the user.
        /// </summary>
        public bool IsHidden { get; set; }

        /// <summary>
        /// Indicates the value if provided.
        /// </summary>
        public string PackageMarketingName { get; set; }

        /// <summary>
        /// Indicates the value if provided.
        /// </summary>
        public string PackageDescription { get; set; }

        /// <summary>
        /// Indicates the value if provided.
        /// </summary>
        public string PackageName { get; set; }

        /// <summary>
        /// Indicates the value if provided.
        /// </summary>
        public string PackageVersion { get; set; }
    }
}
