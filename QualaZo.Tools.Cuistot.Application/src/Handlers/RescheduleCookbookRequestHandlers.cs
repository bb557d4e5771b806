using System;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Repositories;
using QualaZo.Tools.Cuistot.Application.Requests.Cookbook;
using QualaZo.Tools.Cuistot.Common.Enumerations;
using QualaZo.Tools.Cuistot.Common.Exceptions;
using QualaZo.Tools.Cuistot.Domain.Models;
using MediatR;
using Microsoft.AspNetCore.JsonPatch;

namespace QualaZo.Tools.Cuistot.Application.Handlers
{
  /// <summary>
  /// Moves the download or the execution of a cookbook to a new time: refused as the cookbook patch refuses it,
  /// else applied through the cookbook patch (<see cref="PatchCookbookRequestHandler"/>).
  /// </summary>
  public class RescheduleCookbookRequestHandler : IRequestHandler<RescheduleCookbookDownloadRequest>, IRequestHandler<RescheduleCookbookExecutionRequest>
  {
    private readonly ICookbookRepository m_cookbookRepository;
    private readonly IMediator m_mediator;

    public RescheduleCookbookRequestHandler(IMediator mediator, ICookbookRepository cookbookRepository)
    {
      m_mediator = mediator;
      m_cookbookRepository = cookbookRepository;
    }

    public async Task<Unit> Handle(RescheduleCookbookDownloadRequest request, CancellationToken cancellationToken)
    {
      var canReschedule = await m_cookbookRepository.CanCookbookDownloadRescheduledAsync(request.CookbookId, request.NewDownloadTime).ConfigureAwait(false);
      return await Reschedule(request, request.CookbookId, canReschedule, ApiErrorType.CookbookDownloadCannotBeRescheduled, "download", cookbook => cookbook.ScheduledDownloadTimeUtc, request.NewDownloadTime, cancellationToken).ConfigureAwait(false);
    }

    public async Task<Unit> Handle(RescheduleCookbookExecutionRequest request, CancellationToken cancellationToken)
    {
      var canReschedule = await m_cookbookRepository.CanCookbookExecutionRescheduledAsync(request.CookbookId, request.NewExecutionTime).ConfigureAwait(false);
      return await Reschedule(request, request.CookbookId, canReschedule, ApiErrorType.CookbookExecutionCannotBeRescheduled, "execution", cookbook => cookbook.ScheduledExecutionTimeUtc, request.NewExecutionTime, cancellationToken).ConfigureAwait(false);
    }

    private Task<Unit> Reschedule(object request, Guid cookbookId, bool canReschedule, ApiErrorType refusal, string moment, Expression<Func<CookbookModel, DateTimeOffset>> time, DateTimeOffset newTime, CancellationToken cancellationToken)
    {
      if (!canReschedule)
      {
        throw new ApiErrorException(refusal, $"The specified cookbook '{cookbookId}' cannot be rescheduled to the new {moment} time specified.", request);
      }

      return m_mediator.Send(new PatchCookbookRequest { CookbookId = cookbookId, Patches = new JsonPatchDocument<CookbookModel>().Replace(time, newTime) }, cancellationToken);
    }
  }
}
