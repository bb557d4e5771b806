/*
 * Pushes package transfer progress notifications to every client connected to the update hub
 * through the injected hub context. The complete notification object is serialized as the message
 * payload, so clients depend on the shape of that type and any property added to it is also sent.
 */
using QualaZo.Tools.Cuistot.Application.Notifications.PackageTransfer;
using QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Hubs;
using MediatR;
using Microsoft.AspNetCore.SignalR;
using System.Threading;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Handlers
{
    /// <summary>
    /// Handler <see cref="PackagePushProgressedNotification"/> for SignalR clients
    /// </summary>
    public class PackagePushProgressedNotificationHandler : INotificationHandler<PackagePushProgressedNotification>
    {
        /// <summary>
        /// Hub for update
        /// </summary>
        private readonly IHubContext<UpdateHub> m_hubContext;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="hubContext">update hub</param>
        public PackagePushProgressedNotificationHandler(IHubContext<UpdateHub> hubContext)
        {
            m_hubContext = hubContext;
        }

        /// <inheritdoc/>
        public async Task Handle(PackagePushProgressedNotification notification, CancellationToken cancellationToken)
        {
            // The string is the client-side method name, so it must match what clients register
            // for this progress event.
            await m_hubContext.Clients.All.SendAsync("packagePushProgressedUpdate", notification, cancellationToken);
        }
    }
}
