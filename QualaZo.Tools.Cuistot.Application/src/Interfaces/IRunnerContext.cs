using QualaZo.Tools.Cuistot.Domain.Enumerations;
using QualaZo.Tools.Cuistot.Domain.Models;
using System;

namespace QualaZo.Tools.Cuistot.Application.Interfaces
{
    /// <summary>
    /// A describer class for all runtime data relative to a
    /// recipe execution.
    /// </summary>
    public interface IRunnerContext
    {
        /// <summary>
        /// States that a Cleanup operation is
        /// in progress.
        /// </summary>
        bool AbortExecFlag { get; }
        /// <summary>
        /// The Runner's Current Index
        /// </summary>
        int ExecutionIndex { get; }
        /// <summary>
        /// The package execution's runming instruction index
        /// </summary>
        int ResumeIndex { get; }
        /// <summary>
        /// The runner's mode (Download,Execute)
        /// see <see cref="Domain.Enumerations.RunMode"/>
        /// </summary>
        RunMode Mode { get; }
        /// <summary>
        /// An unique Identifier representing the
        /// package execution
        /// </summary>
        Guid PackageExecutionId { get; }
        /// <summary>
        /// An unique Identifier for the package
        /// that generated the execution.
        /// </summary>
        Guid PackageId { get; }
        /// <summary>
        /// The manifest of the package
        /// </summary>
        PackageManifestModel PackageManifest { get; }
        /// <summary>
        /// Specifies that the machine should
        /// be rebooted or shutdown after the package
        /// execution. Determined by an instruction.
        /// </summary>
        bool RebootOrShutdownFlag { get; }
        /// <summary>
        /// The Recipe's or the cookbook's
        /// <see cref="Root"/> The base instruction section
        /// of the cookbook or the root instruction of the
        /// recipe.
        /// </summary>
        IInstructionSection Root { get; }
        /// <summary>
        /// The Execution's count of instruction
        /// </summary>
        int TotalInstructions { get; }
        /// <summary>
        /// Increments the runner context execution
        /// index.
        /// </summary>
        void IncrementIndex();
        /// <summary>
        /// Increments the runner context's execution
        /// index and calculate it according to
        /// the instruction section count of
        /// instructions.
        /// </summary>
        void IncrementIndexBySection(int sectionCount);
        /// <summary>
        /// Raises an abort flag specifying that
        /// a Cleanup operation is in progress.
        /// </summary>
        void RaiseAbortFlag();
        void RaiseRebootOrShutdownFlag();
    }
}
