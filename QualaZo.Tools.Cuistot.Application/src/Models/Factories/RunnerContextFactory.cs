using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Domain.Enumerations;
using QualaZo.Tools.Cuistot.Domain.Models;
using System;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
    /// <inheritdoc />
    public class RunnerContextFactory : IRunnerContextFactory
    {
        /// <summary>
        /// Creates new runtime execution context.
        /// </summary>
        /// <param name="requestPackageId">UUID of a package viewed from as a request.</param>
        /// <param name="packageExecutionId">UUID of a package viewed from as an execution (can be more than one per request).</param>
        /// <param name="manifest">Package manifest of an active package.</param>
        /// <param name="root">The instruction tree that will be executed.</param>
        /// <param name="resumeIndex">When a package was set off by a reboot, contains the point in the instruction tree from which the package must be resumed.</param>
        /// <returns>A new execution context.</returns>
        public IRunnerContext Create(Guid requestPackageId, Guid packageExecutionId, PackageManifestModel manifest, IInstructionSection root, int resumeIndex)
        {
            return new RunnerContext(RunMode.Execution, requestPackageId, packageExecutionId, manifest, root, root.CountChildrenRecursive(), resumeIndex);
        }

        /// <inheritdoc />
        private class RunnerContext : IRunnerContext
        {
            /// <inheritdoc />
            public bool AbortExecFlag { get; private set; } = false;

            /// <inheritdoc />
            public int ExecutionIndex { get; private set; }

            /// <inheritdoc />
            public RunMode Mode { get; }

            /// <inheritdoc />
            public Guid PackageExecutionId { get; }

            /// <inheritdoc />
            public Guid PackageId { get;  }

            /// <inheritdoc />
            public PackageManifestModel PackageManifest { get; }

            /// <inheritdoc />
            public bool RebootOrShutdownFlag { get; private set; } = false;

            /// <inheritdoc />
            public int ResumeIndex { get; }

            /// <inheritdoc />
            public IInstructionSection Root { get; }

            /// <inheritdoc />
            public int TotalInstructions { get; }

            /// <summary>
            /// RunnerContext default ctor.
            /// </summary>
            /// <param name="mode">User's selected mode of execution</param>
            /// <param name="packageId">Uuid of package's manifest.</param>
            /// <param name="packageExecutionId">Uuid of the package's execution.</param>
            /// <param name="currentPackageManifest">Current package's manifest.</param>
            /// <param name="root">The instruction tree (contained a root instruction section).</param>
            /// <param name="totalInstructions">Total number of instructions in the tree.</param>
            /// <param name="resumeIndex">When a package was set off by a reboot, contains the point in the instruction tree from which the package must be resumed.</param>
            public RunnerContext(RunMode mode, Guid packageId, Guid packageExecutionId, PackageManifestModel currentPackageManifest, IInstructionSection root, int totalInstructions, int resumeIndex)
            {
                Mode = mode;
                PackageManifest = currentPackageManifest;
                PackageExecutionId = packageExecutionId;
                Root = root;
                ResumeIndex = resumeIndex;
                TotalInstructions = totalInstructions;
                ExecutionIndex = 0;
                PackageId = packageId;
            }

            /// <inheritdoc />
            public void IncrementIndex()
            {
                ExecutionIndex++;
            }

            /// <inheritdoc />
            public void IncrementIndexBySection(int sectionCount)
            {
                ExecutionIndex += sectionCount + 1;
            }

            /// <inheritdoc />
            public void RaiseAbortFlag()
            {
                AbortExecFlag = true;
            }

            /// <inheritdoc />
            public void RaiseRebootOrShutdownFlag()
            {
                RebootOrShutdownFlag = true;
            }
        }
    }
}
