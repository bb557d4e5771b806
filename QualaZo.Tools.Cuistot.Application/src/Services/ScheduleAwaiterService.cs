using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Common.Logging;
using NetCore.AutoRegisterDi;

namespace QualaZo.Tools.Cuistot.Application.Services
{
    /// <summary>
    /// Provides management of package scheduled executions.
    /// </summary>
    [RegisterAsScoped]
    public class ScheduleAwaiterService : IScheduleAwaiterService
    {
        private readonly ILog m_log;
        

        /// <summary>
        /// Class representing only a scheduled time for a package to be downloaded and/or executed.
        /// </summary>
        private class Schedule
        {
            /// <summary>
            /// True if this schedule has priority over all other schedules.
            /// </summary>
            public bool Active { get; set; }

            /// <summary>
            /// Time when this package is expected to be downloaded.
            /// </summary>
            public DateTimeOffset Download { get; set; }

            /// <summary>
            /// Time when this package is expected to be executed.
            /// </summary>
            public DateTimeOffset Execution { get; set; }

            public DateTimeOffset GetSoonestSchedule() {
                if (Download == DateTimeOffset.MinValue) {
                    return Execution;
                }
                if (Download <= Execution) {
                    return Download;
                }
                return Execution;
            }
        }

        /// <summary>
        /// List of all schedules.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Guid, Schedule> m_schedules = new System.Collections.Generic.Dictionary<Guid, Schedule>();

        /// <summary>
        /// Used to signal the awaiter something happened, for example if a new schedule was returned.
        /// </summary>
        private CancellationTokenSource m_schedulesChangedCancellationToken = new CancellationTokenSource();

        private Guid m_soonestId = Guid.Empty;

        /// <summary>
        /// Guards the schedules, the soonest id and the change token source.
        /// </summary>
        private readonly object m_lock = new object();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="logger"></param>
        public ScheduleAwaiterService(ILogger logger) {
            m_log = logger.GetLog(nameof(ScheduleAwaiterService));
        }
        
        /// <inheritdoc />
        public void Dispose() {
            m_schedulesChangedCancellationToken?.Dispose();
        }

        /// <inheritdoc />
        public void Add(Guid id, DateTimeOffset downloadTime, DateTimeOffset executionTime) {
            m_log.Trace($"Scheduling schedule '{id}' for later download at '{downloadTime:O}' and/or execution at '{executionTime:O}'.");
            lock (m_lock) {
                m_schedules.Add(id, new Schedule {
                    Download = downloadTime,
                    Execution = executionTime
                });
                SetSoonest();
            }
        }

        /// <inheritdoc />
        public bool Delete(Guid id) {
            lock (m_lock) {
                if (!m_schedules.ContainsKey(id)) {
                    return false;
                }
                
                m_log.Trace($"Deleting schedule '{id}'.");
                m_schedules.Remove(id);
                SetSoonest();
                return true;
            }
        }

        /// <inheritdoc />
        public bool SetActive(Guid id) {
            lock (m_lock) {
                if (!m_schedules.ContainsKey(id)) {
                    return false;
                }
                
                m_log.Trace($"Marking schedule '{id}' as active, stopping tracking of other schedules until it is deleted.");
                m_schedules[id].Active = true;
                SetSoonest();
                return true;
            }
        }

        /// <inheritdoc />
        public bool Update(Guid id, DateTimeOffset downloadTime, DateTimeOffset executionTime) {
            lock (m_lock) {
                if (!m_schedules.ContainsKey(id)) {
                    return false;
                }
                
                m_log.Trace($"Updating Schedule '{id}' download schedule to '{downloadTime:O}' execution to '{executionTime:O}'.");
                m_schedules[id].Download = downloadTime;
                m_schedules[id].Execution = executionTime;
                SetSoonest();
                return true;
            }
        }

        /// <inheritdoc />
        public async Task<Guid> WaitNextScheduleAsync(CancellationToken externalCancellationToken) {
            // While the user did not request a shutdown.
            do {
                Guid soonestId;
                var waitTime = TimeSpan.Zero;
                CancellationTokenSource changedCts = null;
                lock (m_lock) {
                    soonestId = m_soonestId;
                    if (soonestId != Guid.Empty) {
                        // Determine when this execution should wake up.
                        waitTime = m_schedules[soonestId].GetSoonestSchedule().Subtract(DateTimeOffset.UtcNow);

                        // Generate a new cancellation token for the new schedule awaiter.
                        m_schedulesChangedCancellationToken?.Dispose();
                        m_schedulesChangedCancellationToken = new CancellationTokenSource();
                        changedCts = m_schedulesChangedCancellationToken;
                    }
                }

                // If there are no schedules, idle until any schedule is added.
                if (soonestId == Guid.Empty) {
                    await Task.Delay(1000, externalCancellationToken).ConfigureAwait(false);
                    continue;
                }

                if (waitTime < TimeSpan.Zero) {
                    waitTime = TimeSpan.Zero;
                }

                // No need to wait for too long, simply reevaluate every now and then for dynamic timings.
                if (waitTime > TimeSpan.FromDays(1)) {
                    waitTime = TimeSpan.FromDays(1);
                }

                try {
                    using var linkedCts =
                        CancellationTokenSource.CreateLinkedTokenSource(changedCts.Token,
                            externalCancellationToken);
                    // Wait the scheduled amount of time, or until this method is cancelled (deleted, or updated).
                    m_log.Trace($"Waiting {waitTime} before waking for schedule '{soonestId}'.");
                    await Task.Delay(waitTime, linkedCts.Token).ConfigureAwait(true);

                    m_log.Trace(
                        $"DING! Waking up for update '{soonestId}' after waiting {waitTime}.");
                    // Time to run this update, send this directive back to the service.
                    return soonestId;
                } catch (TaskCanceledException) {
                    if (changedCts.IsCancellationRequested) {
                        m_log.Trace("The list of pending updates was changed, stop waiting and reevaluating which is the next update.");
                    }
                    // Otherwise means the global cancellationtoken has triggered.
                }
            } while (!externalCancellationToken.IsCancellationRequested);

            return Guid.Empty;
        }

        /// <summary>
        /// Determine which schedule is happening the soonest.
        /// </summary>
        private void SetSoonest() {
            // If there are no updates to worry about.
            if (m_schedules.Count == 0) {
                m_soonestId = Guid.Empty;
                return;
            }

            // If a package is active, it is the highest priority.
            if (m_schedules.Any(s => s.Value.Active)) {
                m_soonestId = m_schedules.First(s => s.Value.Active).Key;
            } else {
                // Order schedules by earliest time (could be download or execution) and select the first.
                m_soonestId = m_schedules.Aggregate((l, r) => l.Value.GetSoonestSchedule() < r.Value.GetSoonestSchedule() ? l : r)
                    .Key;
            }

            // If the awaiter is already waiting, cancel it so that it can reevaluate a new update must be executed sooner.
            if (m_schedulesChangedCancellationToken != null &&
                !m_schedulesChangedCancellationToken.IsCancellationRequested) {
                m_schedulesChangedCancellationToken.Cancel();
            }
        }
    }
}
