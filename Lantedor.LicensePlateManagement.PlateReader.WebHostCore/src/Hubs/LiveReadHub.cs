/*
 * SignalR hub that Startup maps at /v1/livereadhub; it requires an injected live-read watcher but
 * declares no hub methods of its own.
 */
namespace Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Hubs
{
    using System;
    using Microsoft.AspNetCore.SignalR;
    using Sharp.Common.IntegrationApi;

    public class LiveReadHub : Hub
    {
        private readonly ILiveReadWatcher m_liveReadWatcher;

        public LiveReadHub(ILiveReadWatcher liveReadWatcher)
        {
            m_liveReadWatcher = liveReadWatcher ?? throw new ArgumentNullException(nameof(liveReadWatcher));
        }
    }
}
