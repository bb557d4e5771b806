using System;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Infrastructure.Gpack.Models
{
	/// <summary>
	/// The mapped version of the manifest cache as serialized to JSON.
	/// </summary>
	public class PackageInventoryCacheEntity
	{
		/// <summary>
		/// Gets or sets when the inventory was cached.
		/// </summary>
		public DateTimeOffset LastUpdate { get; set; }

		/// <summary>
		/// Gets or set a <see cref="PackageInventoryEntity"/> collection.
		/// </summary>
		public List<PackageInventoryEntity> Packages { get; set; }

		/// <summary>
		/// Gets or sets the schema version.
		/// </summary>
		public int Version { get; set; }

		/// <summary>
		/// Creates a new instance of <see cref="PackageInventoryCacheEntity"/>.
		/// </summary>
		public PackageInventoryCacheEntity()
		{
			Packages = new List<PackageInventoryEntity>();
		}
	}
}
