using System;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Infrastructure.Gpack.Models
{
	/// <summary>
	/// The installation status recorded for a specific package.
	/// </summary>
	public class PackageInventoryEntity
	{
		/// <summary>
		/// Gets or sets whether this package can be uninstalled.
		/// </summary>
		public bool CanBeUninstalled { get; set; }

		/// <summary>
		/// Gets or sets a mapping of children package name and version.
		/// </summary>
		public Dictionary<string, string> ChildPackages { get; set; }

		/// <summary>
		/// Gets or sets a mapping of indexed configuration bag.
		/// </summary>
		public Dictionary<string, string> DataBag { get; set; }

		/// <summary>
		/// Gets or sets a mapping of packages names and version that are dependencies to this one.
		/// </summary>
		public Dictionary<string, string> Dependencies { get; set; }

		/// <summary>
		/// Gets or sets if this package is to be hidden to the client front ends.
		/// </summary>
		public bool IsHidden { get; set; }

		/// <summary>
		/// Gets or sets if the package is a hotfix.
		/// </summary>
		public bool IsHotFix { get; set; }

		/// <summary>
		/// Gets or sets last updated datetime.
		/// </summary>
		public DateTimeOffset LastUpdate { get; set; }

		/// <summary>
		/// Gets or sets the body of text describing it.
		/// </summary>
		public string PackageMarketingName { get; set; }

		/// <summary>
		/// Gets or sets the body of text describing it.
		/// </summary>
		public string PackageDescription { get; set; }

		/// <summary>
		/// Gets or sets the human readable name.
		/// </summary>
		public string PackageName { get; set; }

		/// <summary>
		/// Gets or sets the package's unique Guid.
		/// </summary>
		public Guid PackageReferenceId { get; set; }

		/// <summary>
		/// Gets or sets the package version.
		/// </summary>
		public string PackageVersion { get; set; }

		/// <summary>
		/// Gets or sets the cache version.
		/// </summary>
		public int Version { get; set; }

		/// <summary>
		/// Creates a new instance of <see cref="PackageInventoryEntity"/>.
		/// </summary>
		public PackageInventoryEntity()
		{
			DataBag = new Dictionary<string, string>();
			Dependencies = new Dictionary<string, string>();
			ChildPackages = new Dictionary<string, string>();
		}
	}
}
