using System;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.ViewModels.V1
{
    /// <summary>
    /// This object represents the items currently cached.
    /// </summary>
    public class InventoryItemsCacheViewModel
    {
        /// <summary>
        /// The last time a package was added/removed/changed to/from the system.
        /// </summary>
        public DateTimeOffset LastUpdate { get; set; }

        /// <summary>
        /// The list of packages in the cache.
        /// </summary>
        public List<InventoryItemViewModel> Packages { get; set; }

        /// <summary>
        /// Default ctor.
        /// </summary>
        public InventoryItemsCacheViewModel()
        {
            Packages = new List<InventoryItemViewModel>();
        }
    }
}
