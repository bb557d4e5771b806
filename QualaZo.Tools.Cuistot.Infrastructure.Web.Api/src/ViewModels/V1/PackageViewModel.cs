using QualaZo.Tools.Cuistot.Domain.Enumerations;
using System;
using System.ComponentModel.DataAnnotations;

namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.ViewModels.V1
{
    /// <summary>Model returned by the API for Package info.</summary>
    public class PackageViewModel
    {
        /// <summary>The name of the package.</summary>
        public string Name { get; set; }

        /// <summary>The latest execution of the package.</summary>
        public PackageExecutionViewModel PackageExecution { get; set; }

        /// <summary>The latest transfer/install of the package.</summary>
        public PackageTransferViewModel PackageTransfer { get; set; }

        /// <summary>The ID of the package.</summary>
        public string PackageId { get; set; }

        /// <summary>URL used to download the package.</summary>
        public string SourceUri { get; set; }

        /// <summary>The status of the most relevant status for this package.</summary>
        public PackageStatus Status { get; set; }

        /// <summary>The version of the package.</summary>
        public string Version { get; set; }

        /// <summary>The execution time of the package.</summary>
        public TimeSpan ExecutionTime { get; set; }

        /// <summary>The failure reason of the most relevant status for this package.</summary>
        public string FailureReason { get; set; }
    }
}
