/*
 * Relays package execution progress notifications from MediatR to all connected clients of the
 * update hub. Unlike the updated-entity handlers, it sends the whole notification object, so its
 * public properties are serialized and changing that type changes what clients receive.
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
    /// Handler <see cref="PackageExecutionProgressedNotification"/> for SignalR clients
    /// </summary>
    public class PackageExecutionProgressedNotificationHandler : INotificationHandler<PackageExecutionProgressedNotification>
    {
        /// <summary>
        /// Hub for update
        /// </summary>
        private readonly IHubContext<UpdateHub> m_hubContext;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="hubContext">update hub</param>
        public PackageExecutionProgressedNotificationHandler(IHubContext<UpdateHub> hubContext)
        {
            m_hubContext = hubContext;
        }

        /// <inheritdoc/>
        public async Task Handle(PackageExecutionProgressedNotification notification, CancellationToken cancellationToken)
        {
            // Clients subscribe by this exact event name; the cancellation token lets the send
            // stop when the publisher cancels.
            await m_hubContext.Clients.All.SendAsync("packageExecutionProgressedUpdate", notification, cancellationToken);
        }
    }
}
