/*
 * Persisted record of one run of a package: start and end times, progress, status and recipe type
 * as integers, and a one-to-one link to the progress of the instruction being run.
 */
using System;

namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects
{
    public class PackageExecutionEntity
    {
        public DateTimeOffset EndTime { get; set; }
        public PackageEntity PackageEntity { get; set; }
        public int PackageEntityId { get; set; }

        public PackageInstructionExecutionEntity PackageInstructionExecutionEntity
        {
            get;
            set;
        }

        public int PackageExecutionEntityId { get; set; }
        public Guid PackageExecutionId { get; set; }
        public double ProgressPercentage { get; set; }
        public int RecipeType { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public int Status { get; set; }

        /// <summary>
        /// Each new execution carries an empty instruction-execution entity, so adding the
        /// execution to the context also adds that dependent row.
        /// </summary>
        public PackageExecutionEntity()
        {
            // Required by entity framework, must instantiate to avoid data integrity issues
            PackageInstructionExecutionEntity = new PackageInstructionExecutionEntity();
        }
    }
}
