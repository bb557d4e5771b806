/*
 * Carries a snapshot of a running recipe: the package and execution it belongs to, the current
 * instruction out of the total, an integer progress value and the execution status.
 */
using System;

using QualaZo.Tools.Cuistot.Domain.Enumerations;

namespace QualaZo.Tools.Cuistot.Domain.Models
{
    public class RunnerProgressModel
    {
        public string CurrentInstructionDescription { get; set; }
        public int CurrentInstructionIndex { get; set; }
        public Guid PackageExecutionId { get; set; }
        public string PackageName { get; set; }
        public int Progress { get; set; }
        public ExecutionStatus Status { get; set; }
        public int TotalInstructions { get; set; }
    }
}
