/*
 * Broadcasts a package-updated notification to every SignalR client of the update hub, carrying
 * only the entity id rather than the package itself. Clients are expected to use the id to reload
 * what changed, which keeps the message small and independent of the package type.
 */
using QualaZo.Tools.Cuistot.Application.Notifications.Package;
using QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Hubs;
using MediatR;
using Microsoft.AspNetCore.SignalR;
using System.Threading;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Handlers
{
    /// <summary>
    /// Handler <see cref="PackageUpdatedNotification"/> for SignalR clients
    /// </summary>
    public class PackageUpdatedNotificationHandler : INotificationHandler<PackageUpdatedNotification>
    {
        /// <summary>
        /// Hub for update
        /// </summary>
        private readonly IHubContext<UpdateHub> m_hubContext;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="hubContext">update hub</param>
        public PackageUpdatedNotificationHandler(IHubContext<UpdateHub> hubContext)
        {
            m_hubContext = hubContext;
        }

        /// <inheritdoc/>
        public async Task Handle(PackageUpdatedNotification notification, CancellationToken cancellationToken)
        {
            // The event name is the contract with clients; it goes to all connections, not to the
            // group the hub manages.
            await m_hubContext.Clients.All.SendAsync("packageUpdated", notification.EntityId, cancellationToken);
        }
    }
}
