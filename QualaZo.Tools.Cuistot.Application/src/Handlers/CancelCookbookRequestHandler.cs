/*
 * Cancels a cookbook through the mediator. It first checks that the cookbook exists and that it
 * may be canceled, then removes its schedule entry and asks for cleanup of its packages' files.
 * Next it publishes a skipped notification for each package, and last a canceled notification for
 * the cookbook itself. Either failed check throws ApiErrorException before any schedule, file or
 * notification work starts.
 */
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Notifications.Cookbook;
using QualaZo.Tools.Cuistot.Application.Notifications.Package;
using QualaZo.Tools.Cuistot.Application.Repositories;
using QualaZo.Tools.Cuistot.Application.Requests.Cookbook;
using QualaZo.Tools.Cuistot.Application.Requests.Package;
using QualaZo.Tools.Cuistot.Common.BasicProviders;
using QualaZo.Tools.Cuistot.Common.Enumerations;
using QualaZo.Tools.Cuistot.Common.Exceptions;
using QualaZo.Tools.Cuistot.Domain.Models;
using MediatR;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Infrastructure;

namespace QualaZo.Tools.Cuistot.Application.Handlers
{
    public class CancelCookbookRequestHandler : AsyncRequestHandler<CancelCookbookRequest>
    {
        private readonly ICookbookRepository m_cookbookRepository;
        private readonly IDateTimeProvider m_dateTimeProvider;
        private readonly IScheduleAwaiterService m_scheduleAwaiterService;
        private readonly IMediator m_mediator;
        private readonly IPackageService m_packageService;

        public CancelCookbookRequestHandler(IMediator mediator,
            ICookbookRepository cookbookRepository,
            IDateTimeProvider dateTimeProvider,
            IScheduleAwaiterService scheduleAwaiterService,
            IPackageService packageService)
        {
            m_mediator = mediator;
            m_cookbookRepository = cookbookRepository;
            m_dateTimeProvider = dateTimeProvider;
            m_scheduleAwaiterService = scheduleAwaiterService;
            m_packageService = packageService;
        }

        protected override async Task Handle(CancelCookbookRequest request, CancellationToken cancellationToken)
        {
            // The existence check comes first, so an unknown ID is reported as EntityNotFound
            // rather than as a Conflict from the cancel check.
            if (!await m_cookbookRepository.DoesCookbookExistAsync(request.CookbookId).ConfigureAwait(false))
            {
                throw new ApiErrorException(ApiErrorType.EntityNotFound, 
                    $"The repository does not contains a cookbook with this ID '{request.CookbookId}'.",
                    request);
            }

            if (!await m_cookbookRepository.CanCookbookBeCanceledAsync(request.CookbookId).ConfigureAwait(false))
            {
                throw new ApiErrorException(ApiErrorType.Conflict, 
                    $"The specified cookbook '{request.CookbookId}' cannot be canceled.", 
                    request);
            }

            // The schedule entry is removed only after both checks pass, so a rejected request
            // leaves the schedule untouched.
            m_scheduleAwaiterService.Delete(request.CookbookId);

            // The cookbook is loaded after its schedule is removed, and its Packages list feeds
            // both the cleanup request and the per-package notifications. The cleanup request
            // passes each package's PackageId as a transfer ID.
            var cookbookModel = await m_cookbookRepository.GetCookbookAsync(request.CookbookId).ConfigureAwait(false);
            // Clean up all the files
            await m_mediator.Send(new CleanupPackageTransferRequest()
            {
                PackageTransferIds = cookbookModel.Packages.Select(p => p.PackageId).ToList()
            }, cancellationToken).ConfigureAwait(false);
            
            // Each notification takes its own UtcNow reading, so timestamps can differ slightly
            // between packages. A cookbook with no packages publishes none here.
            foreach (PackageModel package in cookbookModel.Packages)
            {
                await m_mediator.Publish(new PackageSkippedNotification
                {
                    EntityId = package.PackageId,
                    Reason = "Cookbook was canceled.",
                    TimeStampUtc = m_dateTimeProvider.UtcNow
                }, cancellationToken).ConfigureAwait(false);
            }

            // The cookbook-level notification goes out last, after every package has been marked
            // skipped.
            await m_mediator.Publish(new CookbookCanceledNotification
            {
                EntityId = request.CookbookId,
                TimeStampUtc = m_dateTimeProvider.UtcNow
            }, cancellationToken).ConfigureAwait(false);
        }
    }
}
