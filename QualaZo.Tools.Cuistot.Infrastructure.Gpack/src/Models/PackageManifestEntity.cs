using System;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Infrastructure.Gpack.Models
{
    /// <summary>
    /// Contains informations for the package manifest.
    /// </summary>
    public class PackageManifestEntity
    {
        /// <summary>
        /// Indicates that the package can be uninstalled.
        /// </summary>
        public bool CanBeUninstalled { get; set; }
        /// <summary>
        /// Contains child package information.
        /// </summary>
        public Dictionary<string, string> ChildPackages { get; set; }
        /// <summary>
        /// Contains additional information.
        /// </summary>
        public Dictionary<string, string> DataBag { get; set; }
        /// <summary>
        /// Contains referenced packages.
        /// </summary>
        public Dictionary<string, string> Dependencies { get; set; }
        /// <summary>
        /// Indicates that the expanded.
        /// </summary>
        public bool IsExpanded { get; set; }
        /// <summary>
        /// Indicates that the package is hidden.
        /// </summary>
        public bool IsHidden { get; set; }
        /// <summary>
        /// Indicates that the package is a hot fix.
        /// </summary>
        public bool IsHotFix { get; set; }
        /// <summary>
        /// Package marketing name.
        /// </summary>
        public string PackageMarketingName { get; set; }
        /// <summary>
        /// Package description.
        /// </summary>
        public string PackageDescription { get; set; }
        /// <summary>
        /// Application name which is also its unique identifier.
        /// </summary>
        public string PackageName { get; set; }
        /// <summary>
        /// Package version number.
        /// </summary>
        public string PackageVersion { get; set; }
        /// <summary>
        /// Contains package payload informations.
        /// </summary>
        public List<PackagePayloadEntity> Payloads { get; set; }
        /// <summary>
        /// Contains manifest version reference.
        /// </summary>
        public int Version { get; set; }

        public PackageManifestEntity()
        {
            DataBag = new Dictionary<string, string>();
            Dependencies = new Dictionary<string, string>();
            ChildPackages = new Dictionary<string, string>();
        }
    }
}
