/*
 * Describes a package as declared in its manifest: its names, version, flags and string maps for
 * child packages, dependencies and free-form data, plus the payload list and the paths of the
 * package archive and its root folder.
 */
using System;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Domain.Models
{
    public class PackageManifestModel
    {
        #region Properties

        public bool CanBeUninstalled { get; set; }

        public Dictionary<string, string> ChildPackages { get; set; }

        public Dictionary<string, string> DataBag { get; set; }

        public Dictionary<string, string> Dependencies { get; set; }

        public bool IsHotFix { get; set; }

        public string PackageDescription { get; set; }

        public string PackageName { get; set; }

        public string PackageMarketingName { get; set; }

        public bool IsHidden { get; set; }

        public string PackageVersion { get; set; }

        /// <summary>
        /// The constructor does not create this list, so it stays null until it is assigned.
        /// </summary>
        public List<PackagePayloadModel> Payloads { get; set; }
        public string PackageBasePath { get; set; }

        public string PackageArchivePath { get; set; }

        public string PackageArchiveName { get; set; }

        public string PackageRootPath { get; set; }
        /// <summary>
        /// Defaults to 1 when no other value is given.
        /// </summary>
        public int Version { get; set; } = 1;
        #endregion Properties

        #region Constructors

        public PackageManifestModel()
        {
            DataBag = new Dictionary<string, string>();
            Dependencies = new Dictionary<string, string>();
            ChildPackages = new Dictionary<string, string>();
        }
        #endregion Constructors
    }
}
