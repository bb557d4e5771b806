/*
 * Runs a hosted background loop that drives each cookbook from download time to execution time.
 * StartAsync creates the stop token source and launches RunAsync, and StopAsync cancels that
 * source and awaits the same task, so the two fields are the only state they share. RunAsync
 * resolves its services from one scope, registers every unfinished cookbook with the schedule
 * awaiter, and then repeats these steps: wait for the next due cookbook, pull its packages, wait
 * for the pulls to settle, wait for execution time, and run the packages in order. SafeCleanup
 * runs once before scheduling and again after each completed cookbook.
 */
using QualaZo.Tools.Cuistot.Application.Extensions;
using QualaZo.Tools.Cuistot.Application.Infrastructure;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Notifications.Cookbook;
using QualaZo.Tools.Cuistot.Application.Repositories;
using QualaZo.Tools.Cuistot.Application.Requests.Package;
using QualaZo.Tools.Cuistot.Common.Logging;
using QualaZo.Tools.Cuistot.Domain.Enumerations;
using QualaZo.Tools.Cuistot.Domain.Extensions;
using QualaZo.Tools.Cuistot.Domain.Models;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Services
{
    public class CookbookScheduleService : IHostedService, IDisposable
    {
        private readonly ILog m_log;

        private readonly IServiceScopeFactory m_serviceScopeFactory;

        /// <summary>
        /// Created in StartAsync and cancelled in StopAsync; RunAsync links it with the host's
        /// start token, so either one ends the loop.
        /// </summary>
        private CancellationTokenSource m_mainServiceCancellationTokenSource;

        /// <summary>
        /// Non-null while the service is started; it blocks a second start and is the task
        /// StopAsync waits on.
        /// </summary>
        private Task m_mainServiceTask;

        public CookbookScheduleService(
            IServiceScopeFactory serviceScopeFactory,
            ILogger loggerFactory)
        {
            m_serviceScopeFactory = serviceScopeFactory;

            m_log = loggerFactory.GetLog(GetType().Name);
        }

        public void Dispose()
        {
            // The null check covers Dispose being called before any start or after StopAsync has
            // already disposed the source and cleared it.
            m_mainServiceCancellationTokenSource?.Dispose();
        }

        public Task StartAsync(CancellationToken externalCancellationToken)
        {
            if (m_mainServiceTask != null)
            {
                throw new InvalidOperationException("Cannot start an already started service.");
            }

            m_log.Trace("Cookbook schedule service is starting.");

            // This must come before RunAsync, because RunAsync reads this source's Token
            // synchronously, before its first await, when it builds the linked source.
            m_mainServiceCancellationTokenSource = new CancellationTokenSource();
            // RunAsync runs synchronously up to its first await that does not complete, and then
            // this task is returned while the loop keeps running in the background.
            m_mainServiceTask = RunAsync(externalCancellationToken);

            // A task that is already complete here has faulted or returned during preparation, so
            // it is handed to the host; otherwise a completed task is returned so the endless loop
            // does not block host startup.
            if (m_mainServiceTask.IsCompleted)
            {
                return m_mainServiceTask;
            }

            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            if (m_mainServiceTask == null)
            {
                return;
            }

            m_log.Trace("Cookbook schedule service is stopping.");

            // Cancellation is seen at the loop's own checks or as a cancelled awaiter or
            // repository wait inside the loop.
            m_mainServiceCancellationTokenSource?.Cancel();

            // An exception thrown in the preparation phase, outside the loop's try, is rethrown
            // here; the fields below are then left as they are.
            await m_mainServiceTask
                .ConfigureAwait(false);

            // Clearing the task lets StartAsync succeed again after a stop.
            m_mainServiceTask = null;
            m_mainServiceCancellationTokenSource?.Dispose();
            m_mainServiceCancellationTokenSource = null;

            m_log.Information("Cookbook schedule service is stopped.");
        }

        private async Task RunAsync(
            CancellationToken externalCancellationToken)
        {
            // One scope serves the whole run, so the repository, mediator and awaiter resolved
            // below are reused on every iteration.
            using (var scope = m_serviceScopeFactory.CreateScope())
            using (var cancelTokenSource = CancellationTokenSource.CreateLinkedTokenSource(
                externalCancellationToken,
                m_mainServiceCancellationTokenSource.Token))
            {
                m_log.Trace("Cookbook schedule service is preparing...");

                var cookbookRepository = scope.ServiceProvider.GetRequiredService<ICookbookRepository>();
                var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
                var awaiterService = scope.ServiceProvider.GetRequiredService<IScheduleAwaiterService>();

                var cookbooks = await cookbookRepository
                    .GetCookbooksAsync()
                    .ConfigureAwait(false);

                // The startup scan runs SafeCleanup before any cookbook is registered.
                await SafeCleanup(mediator, cookbookRepository).ConfigureAwait(false);

                foreach (var cookbook in cookbooks)
                {
                    if (cancelTokenSource.IsCancellationRequested)
                    {
                        return;
                    }

                    // Cookbooks that have any FailedPull package, or that are flagged Canceled,
                    // are not rescheduled.
                    if (!cookbook.Packages.Any(p => p.Status == PackageStatus.FailedPull) && !cookbook.Canceled)
                    {
                        // All() is true for an empty package list, so a cookbook without packages
                        // is never registered.
                        if (cookbook.Packages.All(p => p.Status == PackageStatus.Completed || p.Status == PackageStatus.Executed))
                        {
                            // no need to schedule
                        }
                        else
                        {
                            // The cookbook is registered with both its download and execution
                            // times; WaitNextScheduleAsync later returns its id when it is due.
                            awaiterService.Add(
                                cookbook.CookbookId,
                                cookbook.ScheduledDownloadTimeUtc,
                                cookbook.ScheduledExecutionTimeUtc);

                            if (cookbook.Active)
                            {
                                awaiterService.SetActive(cookbook.CookbookId);
                            }
                        }
                    }
                }

                // The loop ends only through the cancellation check below; any other exception is
                // caught inside it, so one failing cookbook does not stop scheduling.
                while (true)
                {
                    try
                    {
                        if (cancelTokenSource.IsCancellationRequested)
                        {
                            m_log.Trace("Cancellation pending. Cookbook schedule service is ending...");

                            return;
                        }

                        m_log.Information("Cookbook schedule service is now waiting for next cookbook...");

                        var cookbookId = await awaiterService.WaitNextScheduleAsync(cancelTokenSource.Token)
                            .ConfigureAwait(false);

                        var cookbook = await cookbookRepository
                            .GetCookbookAsync(cookbookId)
                            .ConfigureAwait(false);

                        // The cookbook no longer exists in the repository, so it is removed from
                        // the awaiter and is not returned again.
                        if (cookbook == null)
                        {
                            awaiterService.Delete(cookbookId);

                            continue;
                        }

                        await mediator.Publish(
                            new CookbookActivatedNotification
                            {
                                EntityId = cookbook.CookbookId
                            }, cancelTokenSource.Token)
                            .ConfigureAwait(false);

                        m_log.Trace($"Cookbook '{cookbook.CookbookId}' file transfer is starting...");

                        // Only packages that are Loaded and have a non-blank SourceUri are pulled;
                        // packages with a blank SourceUri skip this step and are waited on below
                        // like the others.
                        foreach (var cookbookPackage in cookbook.Packages.Where(p => p.Status == PackageStatus.Loaded && !string.IsNullOrWhiteSpace(p.SourceUri)))
                        {
                            m_log.Trace($"Pulling package '{cookbookPackage.PackageId}'.");

                            // 20220217 - We can assume cookbook pull packages are always success.
                            await mediator.Send(
                                new InitiatePackagePullRequest
                                {
                                    Uri = cookbookPackage.SourceUri,
                                    PackageId = cookbookPackage.PackageId
                                }, cancelTokenSource.Token)
                                .ConfigureAwait(false);

                            m_log.Trace($"Package '{cookbookPackage.PackageId}' pulled.");
                        }

                        // This waits until every package's status is past Pulled, or any package
                        // reaches FailedPull, and then returns the cookbook as it is re-read at
                        // that point.
                        cookbook = await cookbookRepository
                            .WaitUntilAllPackagesOrAnyAsync(
                                cookbook.CookbookId,
                                p => p.Status > PackageStatus.Pulled,
                                p => p.Status == PackageStatus.FailedPull,
                                cancelTokenSource.Token)
                            .ConfigureAwait(false);

                        // The test uses enum order, so any status whose value is FailedPull or
                        // higher cancels the cookbook and removes it from the awaiter.
                        if (cookbook.Packages.Any(p => p.Status >= PackageStatus.FailedPull))
                        {
                            awaiterService.Delete(cookbookId);

                            await mediator.Publish(
                                new CookbookCanceledNotification
                                {
                                    EntityId = cookbook.CookbookId
                                }, cancelTokenSource.Token)
                                .ConfigureAwait(false);

                            continue;
                        }

                        m_log.Trace($"All {cookbook.Packages.Count} cookbook '{cookbook.CookbookId}' packages are pushed or pulled.");

                        // The download time is replaced with DateTimeOffset.MinValue, which is
                        // already past, so the next due time for this cookbook is its execution
                        // time.
                        awaiterService.Update(cookbook.CookbookId, DateTimeOffset.MinValue, cookbook.ScheduledExecutionTimeUtc);

                        // 20220217 - Using UntilAll, we assume cookbook wait execution status are always Ready.
                        cookbook = await cookbookRepository
                            .WaitUntilAllPackagesAsync(cookbook.CookbookId, p => p.Status >= PackageStatus.Ready, cancelTokenSource.Token)
                            .ConfigureAwait(false);

                        // A cookbook cancelled while its packages were getting ready is dropped
                        // from the schedule without being run.
                        if (cookbook.Canceled)
                        {
                            awaiterService.Delete(cookbookId);

                            continue;
                        }

                        if (await awaiterService.WaitNextScheduleAsync(cancelTokenSource.Token)
                            .ConfigureAwait(false) != cookbook.CookbookId)
                        {
                            // Another cookbook is due first (or the service stops): it is taken up, this one stays scheduled.
                            continue;
                        }

                        // The TakeWhile lambda captures this flag and checks it before each
                        // package is taken, so setting it stops the sequence after the current
                        // package.
                        var paused = false;
                        foreach (var cookbookPackage in cookbook.Packages.TakeWhile(p => !paused))
                        {
                            // Packages run one at a time in collection order, and each runs only
                            // after the previous execution request has returned.
                            var executionContext = await mediator.Send(
                                    new InitiatePackageExecutionRequest
                                    {
                                        PackageId = cookbookPackage.PackageId
                                    }, cancelTokenSource.Token)
                                .ConfigureAwait(false);

                            // Failed and Terminated only log a message before the next package
                            // runs; any status not listed here also moves on to the next package.
                            switch (executionContext.Status)
                            {
                                case ExecutionStatus.Paused:
                                    m_log.Trace($"The package '{cookbookPackage.PackageId}' execution was paused and will need to be resumed later...");

                                    // abort - cookbook cannot advance yet, it is scheduled again when the service starts again
                                    paused = true;
                                    break;

                                case ExecutionStatus.Failed:
                                    m_log.Warning($"The package '{cookbookPackage.PackageId}' execution FAILED at {executionContext.ProgressPercentage}%.");

                                    break;

                                case ExecutionStatus.Terminated:
                                    m_log.Information($"The package '{cookbookPackage.PackageId}' execution terminated successfully.");

                                    break;
                            }
                        }

                        // The cookbook leaves the awaiter whatever the outcome; a paused one is
                        // registered again by the startup scan as long as some package is neither
                        // Completed nor Executed.
                        awaiterService.Delete(cookbookId);

                        if (paused)
                        {
                            continue;
                        }

                        // Package cleanup and the completion notification are skipped for paused
                        // cookbooks.
                        await scope.ServiceProvider.GetRequiredService<IPackageService>().CleanupPackagesAsync(
                            cookbook.Packages.Select(s => s.PackageId), cancelTokenSource.Token);

                        await mediator.Publish(
                                new CookbookCompletedNotification
                                {
                                    EntityId = cookbook.CookbookId
                                }, cancelTokenSource.Token)
                            .ConfigureAwait(false);

                        // Cleanup runs after each completed cookbook, as well as at startup.
                        await SafeCleanup(mediator, cookbookRepository);
                    }
                    catch (TaskCanceledException)
                    {
                        // nominal stop
                    }
                    catch (Exception ex)
                    {
                        // The error is logged and the loop goes back to its cancellation check,
                        // and then to the next wait.
                        m_log.Critical($"A critical error occurred in the schedule service. {ex.Message}.", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a list of the package transfer ids still referenced by cookbooks that are not
        /// terminated, and sends that list in a CleanupPackageTransferRequest; the list is sent
        /// even when it is empty.
        /// </summary>
        private async Task SafeCleanup(IMediator mediator, ICookbookRepository cookbookRepository)
        {
            // The cookbooks are read fresh on each call, so status changes made during the last
            // run are included.
            var cookbooksConfigured = await cookbookRepository.GetCookbooksAsync().ConfigureAwait(false);

            // Clean leftover extra "pulled" packages.
            m_log.Trace($"Checking if some packages for terminated cookbooks are incorrectly lingering on disk.");

            var packageTransferIds = new System.Collections.Generic.List<Guid>();

            foreach (var cookbook in cookbooksConfigured)
            {
                // Cookbooks for which IsTerminated() returns true add no ids to the list.
                if (!cookbook.IsTerminated())
                {
                    foreach (var pkgId in cookbook.Packages)
                    {
                        foreach (var pkgTransferModel in pkgId.PackageTransfers)
                        {
                            packageTransferIds.Add(pkgTransferModel.PackageTransferId);
                        }
                    }
                }
            }

            await mediator.Send(new CleanupPackageTransferRequest { PackageTransferIds = packageTransferIds })
                .ConfigureAwait(false);
        }
    }
}
