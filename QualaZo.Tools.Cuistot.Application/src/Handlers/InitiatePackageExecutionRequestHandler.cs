/*
 * Runs a downloaded package's update recipe and returns the stored execution record. The run is
 * either fresh or a resume of an earlier unfinished execution. The handler finds the successful
 * transfer and picks or creates the execution id. It then checks the archive on disk, its
 * signature and the host's dependencies, expands the package and hands the recipe to the
 * instruction runner. Results go out only as mediator notifications: started for a new run,
 * succeeded plus an inventory entry when the runner was not aborted, and failed for any exception.
 * Finally the record is read back from the repository and marked Paused if the runner raised its
 * abort flag.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using QualaZo.Tools.Cuistot.Application.Infrastructure;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Notifications.Package;
using QualaZo.Tools.Cuistot.Application.Repositories;
using QualaZo.Tools.Cuistot.Application.Requests.IO.File;
using QualaZo.Tools.Cuistot.Application.Requests.Inventory;
using QualaZo.Tools.Cuistot.Application.Requests.Package;
using QualaZo.Tools.Cuistot.Common.BasicProviders;
using QualaZo.Tools.Cuistot.Common.Enumerations;
using QualaZo.Tools.Cuistot.Common.Exceptions;
using QualaZo.Tools.Cuistot.Common.Logging;
using QualaZo.Tools.Cuistot.Domain.Enumerations;
using QualaZo.Tools.Cuistot.Domain.Models;

using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Handlers
{
  public class InitiatePackageExecutionRequestHandler : IRequestHandler<InitiatePackageExecutionRequest, PackageExecutionModel>
  {
    private readonly IDateTimeProvider m_dateTimeProvider;
    private readonly IInstructionsRunnerService m_instructionRunnerService;
    private readonly ILog m_log;
    private readonly IMediator m_mediator;
    private readonly IPackageExecutionRepository m_packageExecutionRepository;
    private readonly IPackageInventoryService m_packageInventoryService;
    private readonly IPackageTransferRepository m_packageTransferRepository;
    private readonly IRunnerContextFactory m_runnerContextFactory;
    private readonly IUniqueIdProvider m_uniqueIdProvider;

    /// <summary>
    /// The log is named after this handler; the logger itself is not kept.
    /// </summary>
    public InitiatePackageExecutionRequestHandler(IMediator mediator, ILogger logger, IDateTimeProvider dateTimeProvider, IUniqueIdProvider uniqueIdProvider, IRunnerContextFactory runnerContextFactory, IInstructionsRunnerService instructionRunnerService, IPackageTransferRepository packageTransferRepository, IPackageExecutionRepository packageExecutionRepository, IPackageInventoryService packageInventoryService)
    {
      m_mediator = mediator;
      m_dateTimeProvider = dateTimeProvider;
      m_uniqueIdProvider = uniqueIdProvider;
      m_runnerContextFactory = runnerContextFactory;
      m_log = logger.GetLog(nameof(InitiatePackageExecutionRequestHandler));
      m_instructionRunnerService = instructionRunnerService;
      m_packageTransferRepository = packageTransferRepository;
      m_packageExecutionRepository = packageExecutionRepository;
      m_packageInventoryService = packageInventoryService;
    }

    public async Task<PackageExecutionModel> Handle(InitiatePackageExecutionRequest request, CancellationToken cancellationToken)
    {
      var transfers = await m_packageTransferRepository.GetPackageTransfersAsync(request.PackageId).ConfigureAwait(false);

      // There should only be one transfer per package id
      // Success / Bypassed are a safe status that can allow download a new file
      var transferModel = transfers.FirstOrDefault(e => e.Status == TransferStatus.Success || e.Status == TransferStatus.Bypassed);

      // With no Success or Bypassed transfer there is no archive to run. This is thrown before the
      // try block, so it reaches the caller as an API error, not as a failure notification.
      if (transferModel == null)
      {
        throw new ApiErrorException(ApiErrorType.UnexpectedFatalError, "Failed to get package transfer entity", request.PackageId);
      }

      // The first execution not marked Success is taken for resuming, and Skipped also qualifies.
      // A package whose earlier executions all succeeded starts a new one.
      var executionModel = (await m_packageExecutionRepository.GetPackageExecutionsAsync(request.PackageId).ConfigureAwait(false)).FirstOrDefault(e => e.Status != ExecutionStatus.Success || e.Status == ExecutionStatus.Skipped);

      Guid packageExecutionId;
      int completedInstructionIndex;

      if (executionModel == null)
      {
        m_log.Trace($"The package '{request.PackageId}' was never executed before.");

        packageExecutionId = m_uniqueIdProvider.NewId;
        // -1 marks that no instruction has completed yet.
        completedInstructionIndex = -1;

        // Published before the try block, so a new run is announced even if the archive checks
        // below fail. In that case a failure notification follows under the same id.
        await m_mediator.Publish(new PackageExecutionStartedNotification
        {
          EntityId = request.PackageId,
          PackageExecutionId = packageExecutionId,
          TimeStampUtc = m_dateTimeProvider.UtcNow
        }, cancellationToken).ConfigureAwait(false);
      }
      else
      {
        m_log.Trace($"The package '{request.PackageId}' was executed before, execution will resume.");

        packageExecutionId = executionModel.PackageExecutionId;
        // A resumed run hands the runner the completed index saved by the earlier attempt.
        completedInstructionIndex = executionModel.PackageInstructionExecution.CompletedInstructionIndex;
      }

      // Set from the runner's abort flag; it stays false if anything throws before or during the
      // run.
      var paused = false;
      try
      {
        // a resumed execution finds the archive where the first run's expansion moved it, in the package folder
        var archivePath = transferModel.LocalUri;
        // Only resumed runs use this fallback. If the archive is missing at the transfer location,
        // the package is expanded again and the archive path it reports is used instead.
        if (executionModel != null && !await m_mediator.Send(new FileExistsRequest { Path = archivePath }, cancellationToken))
        {
          archivePath = (await m_mediator.Send(new ExpandPackageRequest { PackageId = request.PackageId, LocalUri = archivePath }, cancellationToken).ConfigureAwait(false)).PackageArchivePath;
        }

        // the package archive must be present on disk before execution can begin...
        if (!await m_mediator.Send(new FileExistsRequest
        {
          Path = archivePath,
        }, cancellationToken))
        {
          throw new Exception("The package archive could not be found on disk!");
        }

        // validate to make sure file is valid before it is expanded and executed
        var signed = await m_mediator.Send(new CheckPackageSignatureRequest
        {
          PackageArchiveUri = archivePath,
          PackageArchiveOriginalName = transferModel.OriginalFileName
        }, cancellationToken).ConfigureAwait(false);

        if (!signed)
        { // bad continue error
          throw new Exception("The package contains an invalid certificate!");
        }

        // Expansion is given the transfer's LocalUri, not the possibly relocated archivePath
        // checked above. It yields the manifest, whose dependencies are checked next and which is
        // stored in the inventory on success.
        var manifest = await m_mediator.Send(new ExpandPackageRequest
        {
          PackageId = request.PackageId,
          LocalUri = transferModel.LocalUri
        }, cancellationToken).ConfigureAwait(false);

        // Missing host dependencies stop the run before any instruction executes, through the
        // catch below.
        if (!await m_packageInventoryService.HasDependenciesNeededAsync(manifest.Dependencies))
        {
          throw new Exception("The host packages does not contain the required packages.");
        }

        // resort to update as default
        m_log.Trace($"Could not determine which recipe to run from inventory for package '{request.PackageId}'. Defaulting to recipe 'Update'.");
        var recipeType = RecipeType.Update;

        var recipe = await m_mediator.Send(new RetrievePackageRecipeRequest
        {
          PackageId = request.PackageId,
          RecipeType = recipeType
        }, cancellationToken).ConfigureAwait(false);

        var runnerContext = m_runnerContextFactory.Create(request.PackageId, packageExecutionId, manifest, recipe, completedInstructionIndex);
        await m_instructionRunnerService.ExecuteRecipeAsync(runnerContext, cancellationToken).ConfigureAwait(false);
        // The abort flag is raised by a pause request (reboot, shutdown): the schedule service must stop the cookbook there.
        paused = runnerContext.AbortExecFlag;

        // Success and the inventory entry are recorded only when the runner was not aborted. An
        // aborted run publishes nothing here and is reported as Paused further down.
        if (!runnerContext.AbortExecFlag) // @HACK: within a recipe ... there could be failures that do not stop the execution...
        {
          m_log.Trace($"Execution for package '{request.PackageId}' is completed, publishing success result.");

          // complete cookbook execution
          await m_mediator.Publish(new PackageSucceededNotification
          {
            EntityId = request.PackageId,
            PackageExecutionId = packageExecutionId,
            TimeStampUtc = m_dateTimeProvider.UtcNow,
          }, cancellationToken).ConfigureAwait(false);

          // Inventory is updated after the succeeded notification. If this send throws, the catch
          // still publishes a failure for the same execution.
          await m_mediator.Send(new InventoryAddPackageRequest
          {
            Manifest = manifest,
            LastUpdate = m_dateTimeProvider.UtcNow,
            PackageReferenceId = request.PackageId
          }, cancellationToken).ConfigureAwait(false);
        }
      }
      catch (Exception e)
      {
        // Every exception from the checks, expansion, runner or success reporting is logged and
        // published as a failure with its message. It is not rethrown, so the caller still
        // receives the execution record.
        m_log.Error($"A fatal error occurred with the execution of the package '{request.PackageId}'! {e.Message}", e);

        await m_mediator.Publish(new PackageFailedNotification
        {
          EntityId = request.PackageId,
          PackageExecutionId = packageExecutionId,
          Reason = e.Message,
          TimeStampUtc = m_dateTimeProvider.UtcNow
        }, cancellationToken).ConfigureAwait(false);
      }

      // Read back by id after the notifications have been published. A missing record is an API
      // error thrown outside the try, so it reaches the caller.
      var result = await m_packageExecutionRepository.GetPackageExecutionAsync(packageExecutionId).ConfigureAwait(false);

      if (result == null)
      {
        throw new ApiErrorException(ApiErrorType.UnexpectedFatalError, $"Failed to get package execution entity from id '{packageExecutionId}'", request.PackageId);
      }

      if (paused)
      {
        // Only the returned object is changed; nothing here saves the Paused status to the
        // repository.
        result.Status = ExecutionStatus.Paused;
      }

      return result;
    }
  }
}
