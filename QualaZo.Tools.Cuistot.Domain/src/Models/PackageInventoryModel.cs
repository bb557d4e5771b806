/*
 * Describes one installed package as kept in the inventory: its names, version and description,
 * its flags for uninstalling, hotfix and visibility, and string maps for child packages,
 * dependencies and free-form data. Its fields match the manifest model except that it has no
 * payload or path fields and adds a reference identifier and a last-update time.
 */
using System;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Domain.Models
{
    public class PackageInventoryModel
    {
        #region Properties

        public bool CanBeUninstalled { get; set; }

        public Guid PackageReferenceId { get; set; }

        public DateTimeOffset LastUpdate { get; set; }

        public Dictionary<string, string> ChildPackages { get; set; }

        public Dictionary<string, string> DataBag { get; set; }

        public Dictionary<string, string> Dependencies { get; set; }

        public bool IsHidden { get; set; }

        public bool IsHotFix { get; set; }

        public string PackageMarketingName { get; set; }

        public string PackageDescription { get; set; }

        public string PackageName { get; set; }

        public string PackageVersion { get; set; }
        public int Version { get; set; }
        #endregion Properties

        #region Constructors

        public PackageInventoryModel()
        {
            // All three maps start empty, so a new entry never carries null collections.
            DataBag = new Dictionary<string, string>();
            Dependencies = new Dictionary<string, string>();
            ChildPackages = new Dictionary<string, string>();
        }
        #endregion Constructors
    }
}
