/*
 * Creates a cookbook by publishing notifications instead of writing to the repository directly. A
 * new cookbook ID is drawn and a requested notification is published for it. Then one requested
 * notification is published for each package, tagged with that cookbook ID. The download and
 * execution times are then registered with the schedule service. The returned model is whatever
 * the repository holds for the new ID once all of those notifications have been published.
 */
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Notifications.Cookbook;
using QualaZo.Tools.Cuistot.Application.Notifications.Package;
using QualaZo.Tools.Cuistot.Application.Repositories;
using QualaZo.Tools.Cuistot.Application.Requests.Cookbook;
using QualaZo.Tools.Cuistot.Common.BasicProviders;
using QualaZo.Tools.Cuistot.Domain.Models;
using MediatR;
using System.Threading;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Handlers
{
    public class CreateCookbookRequestHandler : IRequestHandler<CreateCookbookRequest, CookbookModel>
    {
        private readonly ICookbookRepository m_cookbookRepository;
        private readonly IDateTimeProvider m_dateTimeProvider;
        private readonly IMediator m_mediator;

        private readonly IScheduleAwaiterService m_scheduleService;
        private readonly IUniqueIdProvider m_uniqueIdProvider;

        public CreateCookbookRequestHandler(IMediator mediator,
            ICookbookRepository cookbookRepository,
            IDateTimeProvider dateTimeProvider,
            IUniqueIdProvider uniqueIdProvider,
            IScheduleAwaiterService scheduleService)
        {
            m_mediator = mediator;
            m_cookbookRepository = cookbookRepository;
            m_dateTimeProvider = dateTimeProvider;
            m_uniqueIdProvider = uniqueIdProvider;
            m_scheduleService = scheduleService;
        }

        public async Task<CookbookModel> Handle(CreateCookbookRequest request, CancellationToken cancellationToken)
        {
            // The ID is drawn here so that the cookbook notification, every package notification
            // and the schedule entry all share it.
            var cookbookId = m_uniqueIdProvider.NewId;

            await m_mediator.Publish(new CookbookRequestedNotification
            {
                Description = request.Description,
                EntityId = cookbookId,
                ScheduledDownloadTimeUtc = request.ScheduledDownloadTimeUtc,
                ScheduledExecutionTimeUtc = request.ScheduledExecutionTimeUtc,
                TimeStampUtc = m_dateTimeProvider.UtcNow
            }, cancellationToken).ConfigureAwait(false);

            foreach (var package in request.Packages)
            {
                // A fresh ID is drawn for each package, separate from the cookbook's. Each package
                // is tied to its cookbook only through CookbookId.
                var packageId = m_uniqueIdProvider.NewId;
                await m_mediator.Publish(new PackageRequestedNotification
                {
                    EntityId = packageId,
                    CookbookId = cookbookId,
                    Name = package.Name,
                    SourceUri = package.SourceUri,
                    TimeStampUtc = m_dateTimeProvider.UtcNow,
                    Version = package.Version
                }, cancellationToken).ConfigureAwait(false);
            }

            // The schedule entry is added only after every publish has completed, so an exception
            // from any notification leaves nothing scheduled.
            m_scheduleService.Add(cookbookId, request.ScheduledDownloadTimeUtc, request.ScheduledExecutionTimeUtc);

            // The new cookbook is read back from the repository rather than built from the
            // request.
            return await m_cookbookRepository.GetCookbookAsync(cookbookId).ConfigureAwait(false);
        }
    }
}
