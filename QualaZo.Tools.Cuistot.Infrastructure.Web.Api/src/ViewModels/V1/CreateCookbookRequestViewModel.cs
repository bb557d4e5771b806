using System;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.ViewModels.V1
{
    /// <summary>Model required to create a new Cookbook.</summary>
    public class CreateCookbookRequestViewModel
    {
        /// <summary>Optional Cookbook description</summary>
        public string Description { get; set; }

        /// <summary>Packages in the cookbook.</summary>
        public List<CookbookPackageRequestViewModel> Packages { get; set; }

        /// <summary>Scheduled date and time to download the packages.</summary>
        public DateTimeOffset ScheduledDownloadTimeUtc { get; set; }

        /// <summary>Scheduled date and time to execute the packages.</summary>
        /// <remarks>This value must be greather or equal to the value of <see cref="ScheduledDownloadTimeUtc"/>.</remarks>
        public DateTimeOffset ScheduledExecutionTimeUtc { get; set; }
    }
}
