using QualaZo.Tools.Cuistot.Domain.Enumerations;
using System;
using System.ComponentModel.DataAnnotations;

namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.ViewModels.V1
{
    /// <summary>Model returned by the API for PackageTransfers.</summary>
    public class PackageTransferViewModel
    {
        /// <summary>Original file name of the package. The file name used by the client.</summary>
        public string OriginalFileName { get; set; }

        /// <summary>The ID of the package.</summary>
        public string PackageId { get; set; }

        /// <summary>The package push/pull completion date/time in UTC.</summary>
        public DateTimeOffset EndTime { get; set; }

        /// <summary>The ID of the package push/pull.</summary>
        public string PackageTransferId { get; set; }

        /// <summary>The completion percentage of the package push/pull.</summary>
        /// <remarks>Value between 0 and 100</remarks>
        public int ProgressPercentage { get; set; }

        /// <summary>The package push/pull creation date/time in UTC.</summary>
        public DateTimeOffset StartTime { get; set; }

        /// <summary>The status of this package push/pull.</summary>
        public TransferStatus Status { get; set; }
    }
}
