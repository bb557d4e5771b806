using System.Threading;
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Notifications.Cookbook;
using QualaZo.Tools.Cuistot.Application.Repositories;
using QualaZo.Tools.Cuistot.Application.Requests.Cookbook;
using QualaZo.Tools.Cuistot.Common.BasicProviders;
using QualaZo.Tools.Cuistot.Common.Enumerations;
using QualaZo.Tools.Cuistot.Common.Exceptions;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Handlers
{
  /// <summary>
  /// Moves the download of a cookbook to a new time, under the rules the cookbook patch applies.
  /// </summary>
  public class RescheduleCookbookDownloadRequestHandler : AsyncRequestHandler<RescheduleCookbookDownloadRequest>
  {
    private readonly ICookbookRepository m_cookbookRepository;
    private readonly IDateTimeProvider m_dateTimeProvider;
    private readonly IScheduleAwaiterService m_scheduleService;
    private readonly IMediator m_mediator;

    public RescheduleCookbookDownloadRequestHandler(IMediator mediator, ICookbookRepository cookbookRepository, IDateTimeProvider dateTimeProvider, IScheduleAwaiterService scheduleService)
    {
      m_mediator = mediator;
      m_cookbookRepository = cookbookRepository;
      m_dateTimeProvider = dateTimeProvider;
      m_scheduleService = scheduleService;
    }

    protected override async Task Handle(RescheduleCookbookDownloadRequest request, CancellationToken cancellationToken)
    {
      if (!await m_cookbookRepository.CanCookbookDownloadRescheduledAsync(request.CookbookId, request.NewDownloadTime).ConfigureAwait(false))
      {
        throw new ApiErrorException(ApiErrorType.CookbookDownloadCannotBeRescheduled, $"The specified cookbook '{request.CookbookId}' cannot be rescheduled to the new download time specified.", request);
      }

      var cookbook = await m_cookbookRepository.GetCookbookAsync(request.CookbookId).ConfigureAwait(false);
      await m_mediator.Publish(new CookbookUpdateNotification
      {
        EntityId = request.CookbookId,
        TimeStampUtc = m_dateTimeProvider.UtcNow,
        ScheduledDownloadTimeUtc = request.NewDownloadTime,
        ScheduledExecutionTimeUtc = cookbook.ScheduledExecutionTimeUtc
      }, cancellationToken).ConfigureAwait(false);

      m_scheduleService.Update(request.CookbookId, request.NewDownloadTime, cookbook.ScheduledExecutionTimeUtc);
    }
  }

  /// <summary>
  /// Moves the execution of a cookbook to a new time, under the rules the cookbook patch applies.
  /// </summary>
  public class RescheduleCookbookExecutionRequestHandler : AsyncRequestHandler<RescheduleCookbookExecutionRequest>
  {
    private readonly ICookbookRepository m_cookbookRepository;
    private readonly IDateTimeProvider m_dateTimeProvider;
    private readonly IScheduleAwaiterService m_scheduleService;
    private readonly IMediator m_mediator;

    public RescheduleCookbookExecutionRequestHandler(IMediator mediator, ICookbookRepository cookbookRepository, IDateTimeProvider dateTimeProvider, IScheduleAwaiterService scheduleService)
    {
      m_mediator = mediator;
      m_cookbookRepository = cookbookRepository;
      m_dateTimeProvider = dateTimeProvider;
      m_scheduleService = scheduleService;
    }

    protected override async Task Handle(RescheduleCookbookExecutionRequest request, CancellationToken cancellationToken)
    {
      if (!await m_cookbookRepository.CanCookbookExecutionRescheduledAsync(request.CookbookId, request.NewExecutionTime).ConfigureAwait(false))
      {
        throw new ApiErrorException(ApiErrorType.CookbookExecutionCannotBeRescheduled, $"The specified cookbook '{request.CookbookId}' cannot be rescheduled to the new execution time specified.", request);
      }

      var cookbook = await m_cookbookRepository.GetCookbookAsync(request.CookbookId).ConfigureAwait(false);
      await m_mediator.Publish(new CookbookUpdateNotification
      {
        EntityId = request.CookbookId,
        TimeStampUtc = m_dateTimeProvider.UtcNow,
        ScheduledDownloadTimeUtc = cookbook.ScheduledDownloadTimeUtc,
        ScheduledExecutionTimeUtc = request.NewExecutionTime
      }, cancellationToken).ConfigureAwait(false);

      m_scheduleService.Update(request.CookbookId, cookbook.ScheduledDownloadTimeUtc, request.NewExecutionTime);
    }
  }
}
