/*
 * Persisted record of one package transfer: its timing, progress, integer status, source file name
 * and the local location it was written to. PackageEntityId links it to its package.
 */
using System;

namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects
{
    public class PackageTransferEntity
    {
        public DateTimeOffset EndTime { get; set; }
        public string OriginalFileName { get; set; }
        public PackageEntity PackageEntity { get; set; }
        public int PackageEntityId { get; set; }
        public int PackageTransferEntityId { get; set; }
        public Guid PackageTransferId { get; set; }
        public double ProgressPercentage { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public string LocalUri { get; set; }
        public int Status { get; set; }
    }
}
