using QualaZo.Tools.Cuistot.Domain.Enumerations;
using System;
using System.ComponentModel.DataAnnotations;

namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.ViewModels.V1
{
    /// <summary>Model returned by the API for PackageExecutions.</summary>
    public class PackageExecutionViewModel
    {
        /// <summary>The package execution completion date/time in UTC.</summary>
        public DateTimeOffset EndTime { get; set; }

        /// <summary>The ID of the package execution.</summary>
        public string PackageExecutionId { get; set; }

        /// <summary>The ID of the package.</summary>
        public string PackageId { get; set; }

        /// <summary>The completion percentage of the package execution.</summary>
        /// <remarks>Value between 0 and 100</remarks>
        public int ProgressPercentage { get; set; }

        /// <summary>The recipe type used for this package.</summary>
        public RecipeType RecipeType { get; set; }

        /// <summary>The package execution creation date/time in UTC.</summary>
        public DateTimeOffset StartTime { get; set; }

        /// <summary>The status of this package execution.</summary>
        public ExecutionStatus Status { get; set; }
    }
}
