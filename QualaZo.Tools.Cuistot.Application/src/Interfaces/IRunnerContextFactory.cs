/*
 * Builds the runner context for one package execution from the package and execution ids, the
 * manifest, the root section and the index to resume from.
 */
using QualaZo.Tools.Cuistot.Domain.Models;
using System;

namespace QualaZo.Tools.Cuistot.Application.Interfaces
{
    public interface IRunnerContextFactory
    {
        IRunnerContext Create(Guid requestPackageId,
                              Guid packageExecutionId,
                              PackageManifestModel manifest, 
                              IInstructionSection root, 
                              int resumeIndex);
    }
}
