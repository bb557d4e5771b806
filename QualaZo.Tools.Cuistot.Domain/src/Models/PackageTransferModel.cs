/*
 * Records one download of a package: the file name, the local location it is saved to, its time
 * window, its progress and its transfer status.
 */
using System;

using QualaZo.Tools.Cuistot.Domain.Enumerations;

namespace QualaZo.Tools.Cuistot.Domain.Models
{
    public class PackageTransferModel
    {
        #region Properties

        public DateTimeOffset EndTime { get; set; }

        public string OriginalFileName { get; set; }

        public Guid PackageTransferId { get; set; }

        public double ProgressPercentage { get; set; }

        public DateTimeOffset StartTime { get; set; }

        public TransferStatus Status { get; set; }

        public Guid PackageId { get; set; }

        public string LocalUri { get; set; }

        #endregion Properties
    }
}
