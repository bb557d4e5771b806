using QualaZo.Tools.Cuistot.Domain.Enumerations;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.ViewModels.V1
{
    /// <summary>Model returned by the API for Cookbooks.</summary>
    public class CookbookViewModel
    {
        /// <summary>The cookbook completion date/time in UTC.</summary>
        public DateTimeOffset CompletionTimeUtc { get; set; }

        /// <summary>The ID of the cookbook.</summary>
        public string CookbookId { get; set; }

        /// <summary>The description of the cookbook. Just extra info.</summary>
        public string Description { get; set; }

        /// <summary>The packages in this cookbook.</summary>
        public List<PackageViewModel> Packages { get; set; }

        /// <summary>The scheduled download date/time in UTC.</summary>
        public DateTimeOffset ScheduledDownloadTimeUtc { get; set; }

        /// <summary>The scheduled execution date/time in UTC.</summary>
        public DateTimeOffset ScheduledExecutionTimeUtc { get; set; }

        /// <summary>The completion date/time in UTC.</summary>
        public DateTimeOffset ExecutionEndTime { get; set; }

        /// <summary>The execution date/time start in UTC.</summary>
        public DateTimeOffset ExecutionStartTime { get; set; }

        /// <summary>The status of this cookbook.</summary>
        public CookbookStatus Status { get; set; }
    }
}
