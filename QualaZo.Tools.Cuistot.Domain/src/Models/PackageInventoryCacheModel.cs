/*
 * Holds the installed-package inventory as a list of entries, with a last-update time and a
 * version number.
 */
using System;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Domain.Models
{
    public class PackageInventoryCacheModel
    {
        #region Properties

        public DateTimeOffset LastUpdate { get; set; }

        public List<PackageInventoryModel> Packages { get; set; }

        public int Version { get; set; }
        #endregion Properties

        #region Constructors

        public PackageInventoryCacheModel()
        {
            // The list starts empty, so callers can add entries without checking for null.
            Packages = new List<PackageInventoryModel>();
        }
        #endregion Constructors
    }
}
