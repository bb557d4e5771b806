/*
 * Applies a JSON Patch to a stored cookbook and pushes the resulting schedule times out. The
 * cookbook is loaded and patched in memory with a guard on its id. Each schedule time the patch
 * touches is then checked with the repository. Last, an update notification is published and the
 * schedule service receives both times.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Notifications.Cookbook;
using QualaZo.Tools.Cuistot.Application.Repositories;
using QualaZo.Tools.Cuistot.Application.Requests.Cookbook;
using QualaZo.Tools.Cuistot.Common.BasicProviders;
using QualaZo.Tools.Cuistot.Common.Enumerations;
using QualaZo.Tools.Cuistot.Common.Exceptions;
using QualaZo.Tools.Cuistot.Domain.Models;

using MediatR;

using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.JsonPatch.Exceptions;
using Microsoft.AspNetCore.JsonPatch.Operations;

namespace QualaZo.Tools.Cuistot.Application.Handlers
{
  public class PatchCookbookRequestHandler : AsyncRequestHandler<PatchCookbookRequest>
  {
    private readonly ICookbookRepository m_cookbookRepository;
    private readonly IDateTimeProvider m_dateTimeProvider;
    private readonly IScheduleAwaiterService m_scheduleService;
    private readonly IMediator m_mediator;

    public PatchCookbookRequestHandler(IMediator mediator, ICookbookRepository cookbookRepository, IDateTimeProvider dateTimeProvider, IScheduleAwaiterService scheduleService)
    {
      m_mediator = mediator;
      m_cookbookRepository = cookbookRepository;
      m_dateTimeProvider = dateTimeProvider;
      m_scheduleService = scheduleService;
    }

    protected override async Task Handle(PatchCookbookRequest request, CancellationToken cancellationToken)
    {
      // Unknown ids are rejected before the cookbook is loaded.
      if (!await m_cookbookRepository.DoesCookbookExistAsync(request.CookbookId).ConfigureAwait(false))
      {
        throw new ApiErrorException(ApiErrorType.UnexpectedFatalError, $"The repository does not contains a cookbook with this ID '{request.CookbookId}'!", request);
      }

      var modifiedCookbookModel = await m_cookbookRepository.GetCookbookAsync(request.CookbookId).ConfigureAwait(false);

      // Mutates modifiedCookbookModel in place, so from here on it holds the patched values that
      // the checks and the notification use.
      ValidateAppliedPatches(modifiedCookbookModel, request.Patches);

      // A time counts as changed when any operation path contains its property name, ignoring
      // case, for example '/scheduledDownloadTimeUtc'. The repository is asked about the value
      // already patched in.
      if (request.Patches.Operations.Any(a => a.path.ToLower().Contains(nameof(modifiedCookbookModel.ScheduledDownloadTimeUtc).ToLower())))
      {
        var success = await m_cookbookRepository.CanCookbookDownloadRescheduledAsync(request.CookbookId, modifiedCookbookModel.ScheduledDownloadTimeUtc).ConfigureAwait(false);
        if (!success)
        {
          throw new ApiErrorException(ApiErrorType.CookbookDownloadCannotBeRescheduled, $"The specified cookbook '{request.CookbookId}' cannot be rescheduled to the new download time specified.", request);
        }
      }

      if (request.Patches.Operations.Any(a => a.path.ToLower().Contains(nameof(modifiedCookbookModel.ScheduledExecutionTimeUtc).ToLower())))
      {
        var success = await m_cookbookRepository.CanCookbookExecutionRescheduledAsync(request.CookbookId, modifiedCookbookModel.ScheduledExecutionTimeUtc).ConfigureAwait(false);
        if (!success)
        {
          throw new ApiErrorException(ApiErrorType.CookbookExecutionCannotBeRescheduled, $"The specified cookbook '{request.CookbookId}' cannot be rescheduled to the new execution time specified.", request);
        }
      }

      // Published before the schedule service update, so a publish that throws leaves the
      // in-memory schedule unchanged.
      await m_mediator.Publish(new CookbookUpdateNotification
      {
        EntityId = request.CookbookId,
        TimeStampUtc = m_dateTimeProvider.UtcNow,
        ScheduledExecutionTimeUtc = modifiedCookbookModel.ScheduledExecutionTimeUtc,
        ScheduledDownloadTimeUtc = modifiedCookbookModel.ScheduledDownloadTimeUtc
      }, cancellationToken).ConfigureAwait(false);

      // Both times are passed even when only one was patched; the other keeps the value just
      // loaded.
      m_scheduleService.Update(request.CookbookId, modifiedCookbookModel.ScheduledDownloadTimeUtc, modifiedCookbookModel.ScheduledExecutionTimeUtc);
    }

    private void ValidateAppliedPatches(CookbookModel modifiedCookbook, JsonPatchDocument<CookbookModel> patches)
    {
      // Appends a test operation to the request's patch document, after the client's operations.
      // Any earlier operation that changes CookbookId therefore makes this test fail during
      // ApplyTo.
      patches.Test(cookbook => cookbook.CookbookId, modifiedCookbook.CookbookId);

      try
      {
        // ApplyTo may change some properties before it fails, but the exception ends Handle, so
        // the partly patched model is never used.
        patches.ApplyTo(modifiedCookbook);
      }
      catch (JsonPatchException jpe)
      {
        // Every JsonPatchException, a bad path as well as a changed id, is reported with this
        // readonly-property message and the operation that failed.
        throw new ApiErrorException(ApiErrorType.UnprocessableEntity, $"Unable to update readonly properties: {string.Join(", ", new[] { nameof(modifiedCookbook.CookbookId) })}", jpe.FailedOperation);
      }
    }
  }
}
