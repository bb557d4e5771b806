/*
 * Holds, as settable properties with no logic, everything a build step needs to produce one
 * distributable package: identity, paths, flags, dependency and child-package maps, payloads and
 * extra metadata.
 */
using System;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Infrastructure.Gpack.Models
{
    public class PackageBuildEntity
    {

        public bool CanBeUninstalled { get; set; }
        /// <summary>
        /// _childPackage[key('packageName--packageversion')]=path
        /// </summary>
        public Dictionary<string, string> ChildPackages { get; set; }
        /// <summary>
        /// Additional information about the package
        /// </summary>
        public Dictionary<string, string> DataBag { get; set; }
        /// <summary>
        /// Dictionnary of <name--version>
        /// </summary>
        public Dictionary<string, string> Dependencies { get; set; }
        public bool IsHidden { get; set; }
        public bool IsHotFix { get; set; }
        public string PackageMarketingName { get; set; }
        public string PackageBaseBin { get; set; }
        public string PackageBasePath { get; set; }
        public string PackageDescription { get; set; }
        public string PackageName { get; set; }
        public string PackageVersion { get; set; }
        /// <summary>
        /// Payloads and the three dictionaries start out null, so callers must assign them before
        /// adding entries.
        /// </summary>
        public List<PackagePayloadBuildEntity> Payloads { get; set; }
        /// <summary>
        /// Starts at 1 on every new instance, and is separate from PackageVersion, the package's
        /// own version string.
        /// </summary>
        public int Version { get; set; } = 1;  
    }
}
