using System;
using System.Text.RegularExpressions;

namespace QualaZo.Tools.Cuistot.Infrastructure.Gpack.Models
{
    /// <summary>
    /// Build recipe payload entity.
    /// </summary>
    public class PackagePayloadBuildEntity
    {
        /// <summary>
        /// Holds the branch value for payload source argument parser.
        /// </summary>
        public string Branch { get; set; }
        /// <summary>
        /// Payload path.
        /// </summary>
        public string Path { get; set; }
        /// <summary>
        /// Indicated that the payload must be extracted at runtime.
        /// </summary>
        public bool RunTimeExpand { get; set; }
        /// <summary>
        /// Runtime cleanup.
        /// </summary>
        public bool RunTimeCleanup { get; set; }
        /// <summary>
        /// Payload source path.
        /// Supports some named arguments, ex: {version} {branch}.
        /// </summary>
        public string SourcePath { get; set; }
        /// <summary>
        /// Indicated that the payload source is an archive.
        /// </summary>
        public bool SourceIsArchive { get; set; }
        /// <summary>
        /// Holds the version value for payload source argument parser.
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// Check the request is properly formatted.
        /// Any issue will throw an exception.
        /// </summary>
        public void CheckPayload()
        {
            if (!string.IsNullOrWhiteSpace(SourcePath))
            {
                if (SourcePath.ToLowerInvariant().Contains("{version}") && string.IsNullOrWhiteSpace(Version))
                {
                    throw new ArgumentNullException(nameof(Version), $"{nameof(Version)} cannot be null or empty if the argument '{{version}}' is used.");
                }

                if (SourcePath.ToLowerInvariant().Contains("{branch}") && string.IsNullOrWhiteSpace(Branch))
                {
                    throw new ArgumentNullException(nameof(Branch), $"{nameof(Branch)} cannot be null or empty if the argument '{{branch}}' is used.");
                }
            }

            if (string.IsNullOrWhiteSpace(Path))
            {
                throw new ArgumentNullException(nameof(Path), $"{nameof(Path)} cannot be null or empty.");
            }
        }

        /// <summary>
        /// Resolve named arguments into string.
        /// </summary>
        /// <returns>The resolved path string.</returns>
        public string ResolveSourcePath() => SourcePath == null ? string.Empty : Regex.Replace(Regex.Replace(SourcePath, @"\{version\}", m => this.Version, RegexOptions.IgnoreCase), @"\{branch\}", m => this.Branch, RegexOptions.IgnoreCase);
    }
}
