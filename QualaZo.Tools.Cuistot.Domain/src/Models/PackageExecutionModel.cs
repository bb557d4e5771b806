/*
 * Records one run of a recipe (install, uninstall, update, backup or restore) on a package: its
 * start and end times, its overall progress and status, and the per-instruction detail kept in
 * PackageInstructionExecutionModel.
 */
using System;

using QualaZo.Tools.Cuistot.Domain.Enumerations;
using QualaZo.Tools.Cuistot.Domain.Extensions;

namespace QualaZo.Tools.Cuistot.Domain.Models
{
    public class PackageExecutionModel
    {
        #region Properties

        public DateTimeOffset EndTime { get; set; }

        public Guid PackageExecutionId { get; set; }

        public Guid PackageId { get; set; }

        public PackageInstructionExecutionModel PackageInstructionExecution { get; set; }

        public double ProgressPercentage { get; set; }

        public RecipeType RecipeType { get; set; }

        public DateTimeOffset StartTime { get; set; }

        public ExecutionStatus Status { get; set; }

        #endregion Properties
    }
}
